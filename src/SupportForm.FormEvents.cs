/*
 * Connects the form's buttons, keys, drag-and-drop and dialogs to their actions: connecting,
 * diagnostics, data recovery, fullscreen and file staging. Remote work goes through an external
 * RustDesk engine. Quick connect validates the numeric ID and launches the engine. Once the user
 * has finished logging in, the attach button finds that engine's remote window by title and embeds
 * it in remoteHost. Diagnostic text in diagOutput is shared by the copy, save, triage and
 * AI-report handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        private void InstallEvents()
        {
            // The start and connect buttons both run the same Connect routine.
            start.Click += async delegate { await Connect(); };
            connect.Click += async delegate { await Connect(); };
            desktop.Click += async delegate { await OpenDesktop(); };
            serverConnect.Click += async delegate { await ConnectToServer(); };
            serverList.DoubleClick += async delegate { await ConnectToServer(); };
            // The agent timer is released only when the form closes, so it keeps running while the
            // form is open.
            FormClosed += delegate { agentTimer.Dispose(); };
            diag.Click += async delegate { await RunDiagnostics(); };
            // Clipboard.SetText throws on an empty string, so the copy happens only when there is
            // text.
            copyResult.Click += delegate { if (diagOutput.Text.Length > 0) Clipboard.SetText(diagOutput.Text); };
            saveDiag.Click += delegate
            {
                // The suggested file name carries the year, month, day, hour and minute, so saves
                // made in the same minute get the same default name.
                SaveFileDialog d = new SaveFileDialog { Filter = "Testo (*.txt)|*.txt", FileName = "RenveRio-Diagnostica-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt" };
                using (d) if (d.ShowDialog() == DialogResult.OK) File.WriteAllText(d.FileName, diagOutput.Text, System.Text.Encoding.UTF8);
            };
            troubleshoot.Click += delegate
            {
                // The text is captured before appending, so the triage runs on the report alone
                // and not on its own earlier output.
                string text = diagOutput.Text;
                diagOutput.AppendText("\r\n" + LocalTriage(text));
            };
            copyReport.Click += delegate
            {
                // Any answer other than Yes leaves the clipboard untouched.
                if (MessageBox.Show("Il report puo contenere nomi PC, IP, utenti e dettagli della rete. Prima di incollarlo in un servizio AI esterno, verifica e rimuovi i dati riservati. Copiare negli appunti?", "Privacy diagnosi", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // An instruction prompt is put in front of the report so the pasted text can go
                // straight to an assistant.
                Clipboard.SetText("Sei un tecnico IT. Analizza il seguente report Windows, proponi ipotesi, test NON distruttivi e rischi. Non inventare risultati e non eseguire comandi.\r\n\r\n" + diagOutput.Text);
                MessageBox.Show("Prompt e report copiati. Nessun dato e stato inviato automaticamente. Incolla solo in un servizio autorizzato.", "RenveRio Assist AI");
            };
            report.Click += async delegate { await SendReport(); };
            recoveryScanStart.Click += StartPhotorec;
            AddChecks("Supporti visibili da verificare:", supportNames, supports);
            AddChecks("Tecniche di lettura:", techniqueNames, techniques);
            remoteIdQuick.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Enter)
                {
                    // Suppressing the key press stops the Enter key from also reaching the text
                    // box.
                    args.SuppressKeyPress = true;
                    StartQuickConnection();
                }
            };
            startRemoteQuick.Click += delegate { StartQuickConnection(); };
            remoteSettingsQuick.Click += async delegate { await ConfigureRemote(false); };
            removeRelayQuick.Visible = false;
            removeRelayQuick.Click += async delegate { await ConfigureRemote(true); };
            // The operator page is selected before configuration starts, so its controls are on
            // screen while ConfigureRemote runs.
            configureStation.Click += async delegate { tabs.SelectedTab = operatorPage; await ConfigureRemote(false); };
            startFileTransfer.Click += delegate
            {
                try
                {
                    // Spaces are removed before validation, so "123 456 789" becomes "123456789"
                    // and passes, while "12345" or any ID with a letter throws and the catch shows
                    // the message.
                    string id = operatorIdForTransfer.Text.Trim().Replace(" ", "");
                    if (id.Length < 6 || !id.All(char.IsDigit))
                        throw new Exception("Inserisci l'ID RustDesk del computer operatore.");
                    Program.StartInteractiveEngine("--file-transfer " + id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Text);
                }
            };
            attachRemote.Click += delegate
            {
                // Unlike quick connect, this check enforces only the length, not digits only.
                string id = remoteIdQuick.Text.Trim().Replace(" ", "");
                if (id.Length < 6) { MessageBox.Show("Inserisci prima un ID remoto valido."); return; }
                Process target = null;
                // Each running process named rustdesk is refreshed so its window title is current.
                // The first one with a main window whose title contains both the ID and "Remote
                // Desktop" is chosen. A process that fails while being read, for example because
                // it has exited, is skipped.
                foreach (Process p in Process.GetProcessesByName("rustdesk"))
                {
                    try { p.Refresh(); if (p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0 && p.MainWindowTitle.IndexOf("Remote Desktop", StringComparison.OrdinalIgnoreCase) >= 0) { target = p; break; } }
                    catch { }
                }
                if (target == null) { MessageBox.Show("Completa prima la connessione nella finestra RustDesk."); return; }
                // On a successful embed the central panel is swapped for the host, detaching is
                // enabled, and the host is raised and sized to the screen area.
                if (AttachRustDesk(target, remoteHost))
                {
                    central.Visible = false;
                    remoteHost.Visible = true;
                    detachRemote.Enabled = true;
                    remoteHost.BringToFront();
                    remoteHost.Fit();
                }
                else MessageBox.Show("Impossibile incorporare il desktop: usa la finestra RustDesk separata.");
            };
            fullscreen.Click += delegate { ToggleFullscreen(); };
            tabs.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // F11 always toggles fullscreen, while Escape toggles only when leaving
                // fullscreen.
                if (args.KeyCode == Keys.F11 || (tnFullScreen && args.KeyCode == Keys.Escape))
                {
                    args.Handled = true;
                    args.SuppressKeyPress = true;
                    ToggleFullscreen();
                }
            };
            copyAiAnswer.Click += delegate { if (aiAnswer.Text.Length > 0) Clipboard.SetText(aiAnswer.Text); };
            dropZone.DragDrop += delegate(object sender, DragEventArgs args)
            {
                // The data is null when the drop is not a list of files, so nothing is staged.
                string[] files = args.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null) AddFiles(files);
            };
            addLocalFiles.Click += delegate
            {
                OpenFileDialog d = new OpenFileDialog { Multiselect = true, Title = "Seleziona file locali" };
                using (d) if (d.ShowDialog() == DialogResult.OK) AddFiles(d.FileNames);
            };
            addLocalFolder.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                    if (d.ShowDialog() == DialogResult.OK) AddFiles(new string[] { d.SelectedPath });
            };
            // Both the list and the visible items are cleared together so they stay parallel.
            clearStaged.Click += delegate { stagedFiles.Clear(); dropZone.Items.Clear(); };
            remoteSendFiles.Click += RemoteSendFile;
        }

        private void StartQuickConnection()
        {
            try
            {
                // The remote ID must be at least six characters and all digits after spaces are
                // removed. Otherwise the thrown message is shown as a warning.
                string remoteId = remoteIdQuick.Text.Trim().Replace(" ", "");
                if (remoteId.Length < 6 || !remoteId.All(char.IsDigit))
                    throw new Exception("Inserisci un ID remoto numerico valido (almeno 6 cifre).");
                // A ready diagnostic session tied to a different ID is cleared and the linked view
                // refreshed, so a new connection never reuses another machine's session.
                if (diagnosticSession.Ready && diagnosticSession.RemoteId != remoteId)
                {
                    diagnosticSession.Clear();
                    RefreshLinkedSession();
                }
                // The ID is saved for the diagnostic side before the engine is launched.
                remoteIdQuickForDiagnostic = remoteId;

                Process rd = Program.StartInteractiveEngine("--connect " + remoteId);
                SaveHistory(remoteId);
                preview.Text = "Connessione RustDesk richiesta: " + remoteId;
                // When the engine returns a process, the status changes to the next step, pressing
                // Incorpora desktop once login is done. Otherwise the request message stays.
                if (rd != null)
                {
                    preview.Text = "Termina il login nella finestra RustDesk, poi premi Incorpora desktop.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
