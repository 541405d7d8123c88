/*
 * Sets up the remaining dashboard pieces: file staging, quick AI profile buttons, central tiles,
 * navigation, the remote AI tab and the transfer-mode window chrome. Staged paths are held in
 * stagedFiles and mirrored in the dropZone list. The remote send handler only opens a
 * file-transfer engine; the staged files must then be picked by hand. Most handlers only switch
 * tabs. The rest call remote actions, health posts or the AI client after the user confirms.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        /// <summary>
        /// Paths that are neither an existing file nor an existing folder are skipped. Duplicates
        /// are detected ignoring case, so "C:\A.txt" and "c:\a.txt" are staged once, in the list
        /// and the box alike.
        /// </summary>
        private void AddFiles(string[] paths)
        {
            foreach (string p in paths)
            {
                if (!File.Exists(p) && !Directory.Exists(p)) continue;
                if (!stagedFiles.Contains(p, StringComparer.OrdinalIgnoreCase)) { stagedFiles.Add(p); dropZone.Items.Add(p); }
            }
        }

        private void AddQuickAiProfile(string label, string profile, int col)
        {
            Button b = MakeLightButton(label);
            // The tab is switched before the request so the remote AI page shows what the profile
            // request produces.
            b.Click += delegate { tabs.SelectedTab = remoteAiPage; RemoteAction("/request", profile); };
            quickGrid.Controls.Add(b, col, 0);
        }

        private void InstallCentralDashboard()
        {
            // The post-increment hands the four profile buttons columns 0 to 3 of row 0.
            int col = 0;
            AddQuickAiProfile("🧹  Disco pieno", "DISK_FULL", col++);
            AddQuickAiProfile("💽  Errori lettura disco", "DISK_READ_ERRORS", col++);
            AddQuickAiProfile("🛡️  Arresti / BSOD", "CRASH_BLUESCREEN", col++);
            AddQuickAiProfile("🔄  Windows Update", "WINDOWS_UPDATE_FAILURE", col++);
            ScreenChrome.Page(screen);
            // Centro di Controllo automatico RenveRio
            goCentralRemote.Click += delegate { tabs.SelectedTab = operatorPage; };
            goCentralTransfer.Click += delegate { tabs.SelectedTab = operatorPage; MessageBox.Show("Inserisci l’ID remoto e premi Apri trasferimento file RenveRio.", Text); };
            goCentralRecent.Click += delegate { tabs.SelectedTab = operatorPage; recentList.Focus(); };
            goCentralPermission.Click += delegate { tabs.SelectedTab = remotePage; };
            goCentralAnalysis.Click += delegate { tabs.SelectedTab = aiPage; };
            technicianQuick.Click += delegate { tabs.SelectedTab = agentPage; };
            customerSupport.Click += delegate { tabs.SelectedTab = privacyPage; };
            quickRecovery.Click += delegate { tabs.SelectedTab = recoveryPage; };
            quickDiagnostics.Click += delegate { tabs.SelectedTab = diagnosticPage; };
            quickAiScript.Click += async delegate { await RunAiGuidedScript(); };
            quickRemoteSupport.Click += delegate { tabs.SelectedTab = remotePage; };
            // The column count is set to 4 before the tiles are added, because AddTile places them
            // in four columns. GridLayout may change this later.
            centralButtons.ColumnCount = 4;
            AddTile("Spiegazione facile", centralPage, "Leggi prima perche puoi usare il PC senza conoscenze tecniche");
            AddTile("Permesso al tecnico", remotePage, "Apri il permesso per il supporto remoto autorizzato");
            AddTile("Invia file al tecnico", operatorPage, "Trasferimento guidato per documenti e foto");
            AddTile("Riceve assistenza", remotePage, "Accetta un operatore autorizzato");
            AddTile("Controllo PC", diagnosticPage, "Stato Windows, antivirus, rete, aggiornamenti");
            AddTile("Salva file perduti", recoveryPage, "Supporti rilevabili, tecniche, conferme obbligatorie");
            AddTile("Analisi AI", aiPage, "Separa parte locale e richieste da inviare al cliente");
            AddTile("Operatori seguono", centralPage, "Stato operatori in chiamata con lo stesso ID");
            // Resizing the host recomputes the column count. The call right after a forced layout
            // sizes the grid for the current width at once.
            centralGridHost.Resize += delegate { GridLayout(); };
            screen.PerformLayout();
            GridLayout();
            centralStatus.Text = "Stato: pronto. Seleziona l’area da usare. Le impostazioni tecniche non sono visibili al cliente.";
            start.Left = 410;
            // The start button sits just below the nav bar and stays anchored to the right edge.
            start.Top = nav.Bottom + 8;
            start.Width = 300;
            start.Height = 48;
            start.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        private void AddNavButton(string label, TecnoPage page)
        {
            Button b = new Button();
            b.Text = label; b.Dock = DockStyle.Fill; b.Height = 38; b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(7, 87, 165); b.ForeColor = Color.White; b.Margin = new Padding(4); b.Padding = new Padding(6, 0, 6, 0); b.TextAlign = ContentAlignment.MiddleCenter;
            b.FlatAppearance.BorderSize = 0;
            b.Click += delegate {
                tabs.SelectedTab = page;
                // Every nav button is reset to the base blue before the clicked one gets the
                // lighter shade, so only one appears selected.
                foreach (Control c in nav.Controls) if (c is Button) ((Button)c).BackColor = Color.FromArgb(7, 87, 165);
                b.BackColor = Color.FromArgb(9, 101, 189);
            };
            // Buttons fill five columns row by row; the tenth, with navIndex 9, lands in column 4
            // of row 1.
            nav.Controls.Add(b, navIndex % 5, navIndex / 5);
            navIndex++;
        }

        private void InstallTecnoNavigation()
        {
            AddNavButton("RenveRio", centralPage);
            AddNavButton("Supporto remoto", remotePage);
            AddNavButton("Diagnostica sistema", diagnosticPage);
            AddNavButton("Recupero dati", recoveryPage);
            AddNavButton("Manutenzione", operatorPage);
            AddNavButton("Rapporto IT", reportPage);
            AddNavButton("RenveRio Assist AI", aiPage);
            AddNavButton("Privacy", privacyPage);
            AddNavButton("Aggiornamento", settingsPage);
            AddNavButton("Amministrazione", agentPage);
            logo.Cursor = Cursors.Hand;
            // The logo returns to the dashboard tab and forces a relayout and full repaint of the
            // tab control.
            logo.Click += delegate { tabs.SelectedTab = dashboard; tabs.PerformLayout(); tabs.Invalidate(true); };
            attachRemote.Text = "Incorpora desktop";
        }
        private void InstallRemoteAiTab()
        {
            readRemoteReport.Click += delegate{ string s=aiRemoteOutput.Text;
                // Empty text, or text that starts with one of the waiting, missing-report,
                // connection-error or request status prefixes, is treated as no report and nothing
                // is selected.
                if (string.IsNullOrWhiteSpace(s)||s.StartsWith("In attesa")||s.StartsWith("Report non ancora")||s.StartsWith("Errore collegamento")||s.StartsWith("Richiesta ")) { MessageBox.Show("Prima richiedi la diagnostica remota, ottieni il consenso del cliente e premi 'Leggi rapporto'."); return; }
                // The selected text is copied into selectedRemoteReport, so later changes to the
                // output box do not change what gets sent.
                selectedRemoteReport = s;
                aiAnswer.Text = "Rapporto remoto selezionato (" + s.Length + " caratteri). Configura il server AI HTTPS e premi 'Analizza report con AI'. L'invio richiede conferma."; };
            sendRemoteReport.Click += async delegate
            {
                // Sending needs a selected report and an explicit Yes. The progress text is then
                // replaced by whatever AnalyzeAsync returns.
                if (string.IsNullOrWhiteSpace(selectedRemoteReport)) { MessageBox.Show("Prima seleziona un rapporto remoto."); return; }
                if (MessageBox.Show("Inviare il rapporto selezionato al server AI indicato nella configurazione?", Text,
                      MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                remoteWindowsOutput.Text = "Analisi AI in corso...";
                remoteWindowsOutput.Text = await RemotePortalClient.AnalyzeAsync(selectedRemoteReport);
            };
            // The tab switches only after the health post has finished.
            quickWindows.Click += async delegate{ await HealthPost("/windows-check"); tabs.SelectedTab = remoteAiPage; };
            quickOptimize.Click += async delegate{ await HealthPost("/windows-optimize"); tabs.SelectedTab = remoteAiPage; };
            quickAi.Click += delegate { tabs.SelectedTab = diagnosticPage; MessageBox.Show("Premi 'Diagnosi su questo PC' per avviare il controllo autorizzato. La diagnostica si esegue sul computer dove e aperto RalvaFen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); };
        }
        private void InstallTransferModeUi()
        {
            ChromeForm.Window(this);
            ChromeForm.Caption(this);
            ChromeForm.Header(header);
            ChromeForm.Nav(nav);
            ChromeForm.StatusBar(this,preview);
            ScreenChrome.Page(screen);
            CheckBox show = new CheckBox();
            show.Text = "👁️"; show.Width = 28; show.Height = 24;
            show.FlatStyle = FlatStyle.Flat; show.FlatAppearance.BorderSize = 0;
            show.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            show.ForeColor = NeonColors.Cyan;
            password.Width = 200; password.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            int gap = 4;
            // The eye toggle is right-aligned with the password box. The stack runs start button,
            // toggle, password, then spoken field, spaced by the gap.
            show.Left = password.Right - show.Width;
            spoken.Width = 200; spoken.Left = password.Right - spoken.Width;
            show.Top = start.Bottom + gap; password.Top = show.Bottom + 2; spoken.Top = password.Bottom + gap;
            show.Click += delegate {
                // When checked, the password shows in plain text and the spoken field appears.
                // Unchecking masks the password again and hides the field.
                password.UseSystemPasswordChar = !show.Checked;
                spoken.Visible = show.Checked;
            };
            // The toggle joins the password box's own container, so it shares the same coordinates
            // and anchoring.
            password.Parent.Controls.Add(show);
            remoteSend.Visible = fileDrop.Visible = false;
            nav.Visible = false;
        }
        private void RemoteSendFile(object s,EventArgs e)
        {
            try
            {
                // The ID comes from the target box and must be at least six digits once spaces are
                // removed, as in the other transfer entry.
                string id = target.Text.Trim().Replace(" ", "");
                if (id.Length < 6 || !id.All(char.IsDigit)) throw new Exception("Inserisci un ID remoto valido.");
                Program.StartInteractiveEngine("--file-transfer " + id);
                // Staged files are not sent by this call; the message appears only when some are
                // staged, telling the user to pick them in the engine.
                if (stagedFiles.Count > 0) MessageBox.Show("Gestore file avviato. I file preparati sono locali: selezionali nel pannello locale del gestore e trasferiscili dopo l'autenticazione. Nessun invio automatico.",Text);
            }
            catch(Exception ex){MessageBox.Show(ex.Message,Text);}
        }
    }
}
