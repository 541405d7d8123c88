/*
 * Shows a consent window where the local user grants or withdraws persistent remote access,
 * optionally with unattended maintenance, and sees the resulting device ID and generated password.
 * Granting and revoking both relaunch the same executable elevated with a command-line switch on a
 * worker thread, wait for it to exit and treat a nonzero exit code as failure. RefreshView rereads
 * stored state through Program.LoadState and rebuilds the labels and button enablement after each
 * operation, on first show and when the technician area closes. A shared busy flag disables the
 * buttons and blocks closing while an elevated child process runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace RalvaFen
{
    public sealed class ClientLightForm: Form
    {
        readonly Label state = new Label();
        readonly Label idLabel = new Label();
        readonly TextBox accessPassword = new TextBox();
        readonly Button accept;
        readonly Button revoke;
        readonly Button technician;
        readonly CheckBox reveal = new CheckBox();
        /// <summary>
        /// Changed only through SetBusy; while true, FormClosing cancels every close and
        /// RefreshView keeps accept and revoke disabled.
        /// </summary>
        bool busy;
        /// <summary>
        /// True only while both consent boxes are unchecked and the password box is read-only, as
        /// they are right after construction.
        /// </summary>
        public bool ConsentGateReadyForSelfTest { get { return !persistentConsent.Checked && !maintenanceConsent.Checked && accessPassword.ReadOnly; } }

        /// <summary>
        /// Find with true searches nested children too, so this is true only when no control named
        /// resetTechnician exists anywhere in the form.
        /// </summary>
        public bool AdminResetRemovedForSelfTest { get { return !this.Controls.Find("resetTechnician", true).Any(); } }
        readonly CheckBox persistentConsent = new CheckBox();
        readonly CheckBox maintenanceConsent = new CheckBox();

        public ClientLightForm()
        {
            Text = "RalvaFen | Cliente Light | 0.7.1 FIX4J";
            Icon = Program.MakeIcon();
            ClientSize = new Size(760, 745);
            MinimumSize = new Size(680, 645);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = NeonColors.Night;
            Font = new Font("Segoe UI", 11F);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0), BackColor = NeonColors.Night };
            // Rows are a fixed 117-pixel header, a content area taking all remaining height and a
            // 7-pixel footer strip.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 117));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 7));
            Controls.Add(root);
            var header = new NeonHeader { Dock = DockStyle.Fill, Padding = new Padding(27, 20, 20, 11) };
            root.Controls.Add(header, 0, 0);
            header.Controls.Add(new Label { Text = "RENVERIO  /  ASSISTENZA REMOTA", Height = 38, Dock = DockStyle.Top, BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "CLIENTE LIGHT   •   INTERVENTI AUTORIZZATI   •   SUPPORTO INTELLIGENTE", Height = 27, Dock = DockStyle.Bottom, BackColor = Color.Transparent, ForeColor = NeonColors.SoftGold, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
            var foot = new NeonHeader { Dock = DockStyle.Fill }; root.Controls.Add(foot, 0, 2);
            var main = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = NeonColors.Night, Padding = new Padding(28, 15, 15, 11) };
            root.Controls.Add(main, 0, 1);

            state.AutoSize = false; state.Width = 580; state.Height = 36; state.Text = "Verifica accesso remoto..."; state.Font = new Font("Segoe UI", 12F, FontStyle.Bold); main.Controls.Add(state);
            persistentConsent.Width = 590; persistentConsent.Height = 54;
            persistentConsent.Text = "Autorizzo RenveRio a collegarsi fino alla mia revoca manuale (anche dopo il riavvio)."; persistentConsent.Checked=false;
            main.Controls.Add(persistentConsent);
            maintenanceConsent.Width = 590; maintenanceConsent.Height = 85;
            maintenanceConsent.Checked=false;
            maintenanceConsent.Text="AUTORIZZO ANCHE LA MANUTENZIONE INCUSTODITA fino alla revoca: diagnostica, invio rapporti e riparazioni approvate dal tecnico, anche di notte e dopo il riavvio. Le operazioni saranno registrate.";
            main.Controls.Add(maintenanceConsent);
            accept = NewButton("ACCETTA CONNESSIONE REMOTA", Color.FromArgb(9, 101, 189));
            main.Controls.Add(accept);
            main.Controls.Add(new Label { AutoSize = true, Text = "ID del mio computer (compare automaticamente dopo l'attivazione)" });
            idLabel.Text = "—"; idLabel.Width = 580; idLabel.Height = 40; idLabel.Font = new Font("Segoe UI", 18F, FontStyle.Bold); main.Controls.Add(idLabel);
            main.Controls.Add(new Label { AutoSize = true, Text = "Password per il tecnico (generata automaticamente)" });
            // The box stays read-only and masked; the reveal checkbox is the only thing that
            // unmasks it.
            accessPassword.Width = 550; accessPassword.ReadOnly = true; accessPassword.UseSystemPasswordChar = true; accessPassword.Font = new Font("Segoe UI", 15F); main.Controls.Add(accessPassword);
            reveal.Text = "Mostra password"; reveal.Width = 550; reveal.Height = 34; main.Controls.Add(reveal);
            revoke = NewButton("REVOCA ACCESSO REMOTO", Color.FromArgb(160, 45, 50)); main.Controls.Add(revoke);
            technician = NewButton("AMMINISTRATORE / AREA TECNICA", Color.FromArgb(65, 77, 92)); main.Controls.Add(technician);
            main.Controls.Add(new Label { Width = 590, Height = 36, Text = "Area Tecnica: autenticazione protetta sul server HTTPS RenveRio.", Font = new Font("Segoe UI", 9F), ForeColor = NeonColors.SoftGold });
            main.Controls.Add(new Label { Width = 590, Height = 55, Text = "Per interrompere l'assistenza, premi REVOCA ACCESSO REMOTO. Chiudere soltanto la finestra non revoca un'autorizzazione gia attiva.", Font = new Font("Segoe UI", 9F) });
            accept.Click += async (s,e)=>{ await EnableAccess(); };
            revoke.Click += async (s,e)=>{ await RevokeAccess(); };
            // The form hides while the support dialog runs modally; the finally block logs out of
            // AdminGate, reshows the form and refreshes state even if the dialog throws, so the
            // admin session ends whenever the dialog does.
            technician.Click += (s,e)=>{ if(!AdminGate.Authenticate()) return; Hide(); try{ using(var f=new SupportForm()) f.ShowDialog(this);} finally{AdminGate.Logout(); Show(); RefreshView();}};
            reveal.CheckedChanged += (s,e)=>accessPassword.UseSystemPasswordChar=!reveal.Checked;
            NeonSkin.Client(main);
            state.ForeColor = NeonColors.Gold; idLabel.ForeColor = NeonColors.SoftGold;
            // Stretches buttons, checkboxes, the text box and the state and ID labels to the
            // panel's inner width minus 10, never below 530; a 760-pixel panel with padding 28 and
            // 15 gives 760-28-15-10 = 707.
            Action adjust = () => { int w = Math.Max(530, main.ClientSize.Width - main.Padding.Left - main.Padding.Right - 10); foreach(Control c in main.Controls) if((c is Button || c is CheckBox || c is TextBox || c == state || c == idLabel) && c.Width != w) c.Width = w; };
            // Shown sizes the controls and then loads state, so the first LoadState happens once
            // the window is visible.
            main.Resize += (s,e)=>adjust(); Shown += (s,e)=>{adjust(); RefreshView();};
            // Closing is refused while an elevated process runs; with access enabled the user must
            // confirm closing only the window. Any exception from LoadState or the dialog is
            // swallowed and the close goes ahead.
            FormClosing+=(s,e)=>{ if(busy) { e.Cancel=true; return; } try { if(Program.LoadState().Enabled && MessageBox.Show("L'accesso autorizzato restera attivo fino alla revoca. Vuoi chiudere solo la finestra?", Text, MessageBoxButtons.YesNo)!=DialogResult.Yes) e.Cancel=true; } catch {} };
        }

        /// <summary>
        /// Width 660 is only a starting value; adjust overwrites it to fit the panel.
        /// </summary>
        static Button NewButton(string title, Color color) { return new NeonButton { Text = title, FillColor = color, Width = 660, Height = 47, Margin = new Padding(0,5,0,7), Font = new Font("Segoe UI", 11F, FontStyle.Bold) }; }
        /// <summary>
        /// Turns the wait cursor on with busy and disables all three action buttons, so no second
        /// elevated launch can start from them.
        /// </summary>
        void SetBusy(bool b){ busy=b; accept.Enabled=!b; revoke.Enabled=!b; technician.Enabled=!b; UseWaitCursor=b; }
        void RefreshView()
        {
            try
            {
                // Every displayed value below derives from this one snapshot, so the label, ID and
                // password cannot disagree.
                var s = Program.LoadState();
                state.ForeColor = s.Enabled ? NeonColors.SoftGold : NeonColors.Cyan;
                state.Text = s.Enabled ? (s.MaintenanceGranted ? "Accesso e manutenzione incustodita AUTORIZZATI" : "Accesso remoto AUTORIZZATO; manutenzione incustodita NON abilitata") : "Accesso remoto NON autorizzato";
                idLabel.Text = s.Enabled ? s.DeviceId : "—";
                // The password is read only when access is enabled; otherwise the box is cleared.
                accessPassword.Text = s.Enabled ? Program.ReadPassword() : "";
                // Accept and revoke are mutually exclusive by state, and both stay off while busy.
                revoke.Enabled = s.Enabled && !busy; accept.Enabled=!s.Enabled && !busy;
            }
            catch(Exception ex) { state.Text="Verifica accesso non riuscita: "+ex.Message; idLabel.Text="—"; accessPassword.Text=""; revoke.Enabled=!busy; accept.Enabled=!busy; }
        }

        async Task EnableAccess()
        {
            // Logged before the consent check, so presses rejected for missing consent are
            // recorded too.
            Program.LogActivation("FIX4D - pulsante ACCETTA premuto");
            // Persistent consent is mandatory; ticking only the maintenance box is not enough to
            // proceed.
            if(!persistentConsent.Checked)
            {
                state.Text="Prima seleziona la casella di autorizzazione sopra il pulsante.";
                state.ForeColor=Color.OrangeRed;
                MessageBox.Show(this,"Seleziona prima la casella di autorizzazione e premi nuovamente ACCETTA CONNESSIONE REMOTA.","RenveRio | Consenso necessario",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            // The confirmation text changes with the maintenance checkbox. busy is checked after
            // the dialog, and failure carries the error text into the finally block.
            if(MessageBox.Show("Autorizzi RenveRio a collegarsi fino alla revoca?\n\n" + (maintenanceConsent.Checked ? "HAI SELEZIONATO ANCHE: esecuzione incustodita di diagnosi e riparazioni APPROVATE DAL TECNICO, senza conferme locali per ogni intervento. L'accesso resta valido dopo riavvio.\n\n" : "NON hai autorizzato la manutenzione incustodita: le richieste richiederanno il consenso sul PC.\n\n") + "Puoi revocare l'autorizzazione in ogni momento. L'attivazione puo richiedere privilegi Windows.", "Conferma autorizzazione RenveRio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; if(busy) return; string failure=null; SetBusy(true); state.Text="Configurazione in corso...";
            try
            {
                // Read on the UI thread before Task.Run, since the worker thread must not touch
                // WinForms controls.
                bool unattended=maintenanceConsent.Checked;
                Program.LogActivation("FIX4D - consenso confermato; avvio attivazione elevata");
                await Task.Run(()=>{
                    // UseShellExecute with the runas verb asks Windows for elevation; declining
                    // the UAC prompt makes Process.Start throw, which the catch below reports.
                    Process p=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--enable-grant"+(unattended?" --maintenance":"")){UseShellExecute=true,Verb="runas"});
                    // A nonzero exit code is turned into an exception so that it takes the same
                    // error path as a failed launch.
                    try { p.WaitForExit(); if(p.ExitCode!=0) throw new InvalidOperationException("Attivazione non riuscita, codice: " + p.ExitCode); } finally { if(p!=null) p.Dispose(); }
                });
            }
            catch(Exception ex){ failure="Attivazione non completata: "+ex.Message; MessageBox.Show(this,failure+"\r\n\r\nLog tecnico: "+Path.Combine(Program.DataDir,"attivazione.log"),"RenveRio | Attivazione",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            finally { SetBusy(false); RefreshView(); if(failure!=null){ state.Text="Attivazione fallita - riprova o consulta il log tecnico"; state.ForeColor=Color.OrangeRed; } }
        }

        /// <summary>
        /// Mirrors the elevated relaunch in EnableAccess with --revoke and no maintenance option.
        /// </summary>
        async Task RevokeAccess()
        {
            // After confirmation the buttons are disabled via SetBusy before the elevated process
            // starts.
            if(MessageBox.Show("Revocare ora l'accesso remoto di RenveRio?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; SetBusy(true); state.Text="Revoca in corso...";
            // Errors are only shown to the user; the RefreshView in finally rereads stored state,
            // so the display reflects whatever the child process actually changed.
            try { await Task.Run(()=>{ Process p=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--revoke"){UseShellExecute=true,Verb="runas"}); try { p.WaitForExit(); if(p.ExitCode!=0) throw new InvalidOperationException("La revoca non e stata confermata, codice: "+p.ExitCode);} finally { if(p!=null) p.Dispose(); }}); }
            catch(Exception ex){ MessageBox.Show("Revoca da verificare: "+ex.Message); }
            finally { SetBusy(false); RefreshView(); }
        }
    }
}
