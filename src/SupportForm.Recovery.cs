/*
 * Builds the recovery page's checkbox groups and launches an external local recovery engine after
 * several gates. AddChecks fills the supports and techniques lists, which StartPhotorec later
 * reads by checked state and text. The launch requires at least one item from each group and at
 * least one of the first three support names. The engine executable must also be present. Finally
 * the user picks a drive that is not C:\ and confirms. The engine starts in its own window, and
 * source and destination are chosen there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        /// <summary>
        /// Each checkbox is placed row by row in two columns. Index 5, for example, goes to column
        /// 5 % 2 = 1, row 5 / 2 = 2.
        /// </summary>
        private void AddChecks(string heading,string[] names,List<CheckBox> target)
        {
            // Intestazione con titolo e pulsante Seleziona tutti affiancati
            FlowLayoutPanel headerPanel = new FlowLayoutPanel { Width=900, Height=40, WrapContents=false };
            headerPanel.Controls.Add(new Label{Text=heading,Width=620,Height=32,Font=new Font("Segoe UI",12,FontStyle.Bold)});
            Button selectAllBtn = new Button { Text="Deseleziona tutti", Width=160, Height=32 };
            headerPanel.Controls.Add(selectAllBtn);
            recoveryPanel.Controls.Add(headerPanel);
            TableLayoutPanel grid=new TableLayoutPanel{Width=900,Height=160,ColumnCount=2,RowCount=4};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            for(int i=0;i<names.Length;i++)
            {
                // Every box starts checked, which is why the toggle button starts with the
                // deselect label.
                CheckBox c=new CheckBox{Text=names[i],Checked=true,AutoSize=false,Width=435,Height=38,Font=new Font("Segoe UI",10)};
                target.Add(c);grid.Controls.Add(c,i%2,i/2);
            }
            recoveryPanel.Controls.Add(grid);
            // If any box is unchecked, all are checked and the label offers deselection. If all
            // were already checked, all are cleared and the label offers selection.
            selectAllBtn.Click+=delegate {
                bool anyUnchecked = false;
                foreach(CheckBox cb in target) if(!cb.Checked) { anyUnchecked = true; break; }
                foreach(CheckBox cb in target) cb.Checked = anyUnchecked;
                selectAllBtn.Text = anyUnchecked ? "Deseleziona tutti" : "Seleziona tutti";
            };
        }
        private void StartPhotorec(object sender,EventArgs args)
        {
            // Selections are compared by checkbox text, so the names passed to AddChecks also act
            // as identifiers.
            string[] supportsSel=supports.Where(x=>x.Checked).Select(x=>x.Text).ToArray();
            string[] techniquesSel=techniques.Where(x=>x.Checked).Select(x=>x.Text).ToArray();
            if(supportsSel.Length==0||techniquesSel.Length==0)
            {
                MessageBox.Show("Seleziona almeno un supporto e una tecnica."); return;
            }
            string motorDir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"RecuperoDati");
            string motor=Path.Combine(motorDir,"qphotorec_win.exe");
            // Only the first three entries of supportNames count as supported sources. Any other
            // selection alone stops here before the engine file is even checked.
            bool anyPrimary=supportsSel.Any(x=>x==supportNames[0]||x==supportNames[1]||x==supportNames[2]);
            if(!anyPrimary)
            {
                MessageBox.Show("Questa versione non supporta scansioni a blocchi di NAS, server, PC remoti o RAID. Nessuna analisi avviata.","Funzione non ancora disponibile",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            if(!File.Exists(motor))
            {
                MessageBox.Show("Motore locale non trovato accanto al programma: "+motor,"Motore mancante",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            Form picker = new Form{Text="RenveRio | Scegli sorgente locale",Width=670,Height=445,StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10),MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog};
            using(picker)
            {
                Label info=new Label{Left=18,Top=16,Width=615,Height=50,Text="Seleziona una unita' da esaminare. L'elenco mostra volumi Windows, non tutti i dischi fisici: il motore permette la selezione dettagliata."};picker.Controls.Add(info);
                ListBox drives=new ListBox{Left=18,Top=73,Width=615,Height=150};picker.Controls.Add(drives);
                // Each entry reads "name | type | format | size". Size is total bytes divided by
                // 2^30 to one decimal, so 500107862016 bytes shows as 465.8 GiB. A drive that is
                // not ready shows "non pronto", and one that throws shows "non accessibile".
                foreach(DriveInfo d in DriveInfo.GetDrives()){try{drives.Items.Add(d.Name+" | "+d.DriveType+" | "+(d.IsReady?d.DriveFormat+" | "+(d.TotalSize/1073741824.0).ToString("0.0")+" GiB":"non pronto"));}catch{drives.Items.Add(d.Name+" | non accessibile");}}
                if(drives.Items.Count>0)drives.SelectedIndex=0;
                Label warn=new Label{Left=18,Top=232,Width=615,Height=75,ForeColor=Color.DarkRed,Text="Non analizzare il disco di sistema o supporti con dati importanti durante il collaudo. Il motore apre una finestra dedicata: le tecniche selezionate NON sono ancora orchestrate automaticamente. Salva i file su un disco differente."};picker.Controls.Add(warn);
                Button cancel=new Button{Text="Annulla",Left=382,Top=326,Width=110,Height=35,DialogResult=DialogResult.Cancel};picker.Controls.Add(cancel);
                Button open=new Button{Text="Apri motore locale",Left=502,Top=326,Width=132,Height=35,DialogResult=DialogResult.OK};picker.Controls.Add(open);
                picker.AcceptButton=open;picker.CancelButton=cancel;
                // Cancel, closing the dialog, or an empty drive list ends without launching.
                if(picker.ShowDialog()!=DialogResult.OK || drives.SelectedItem==null)return;
                // The entry text begins with the drive name, so a C: volume matches "C:\" in the
                // next test and is refused.
                string chosen=drives.SelectedItem.ToString();
                // Fail-safe contro selezione disco di sistema + passo di conferma aggiuntivo
                if(chosen.StartsWith("C:\\",StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Per il collaudo scegli un supporto USB di prova, non C:\\.","Protezione disco di sistema",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                if(MessageBox.Show("Unita' selezionata: "+chosen+"\n\nSi aprira' il motore locale. Verifica nuovamente sorgente e destinazione prima di recuperare. Continuare?","Conferma",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                // The chosen drive is not passed to the process; it only appears in the
                // confirmation text. The engine runs through the shell with its own folder as the
                // working directory, and start failures are reported in a message box.
                try{Process.Start(new ProcessStartInfo(motor){WorkingDirectory=motorDir,UseShellExecute=true});recoveryStatus.Text="Motore locale aperto. Sorgente e destinazione vanno confermate nel motore.";}
                catch(Exception ex){MessageBox.Show(ex.Message,"Errore avvio",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            }
        }
    }
}
