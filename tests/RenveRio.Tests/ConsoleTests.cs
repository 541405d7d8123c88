using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RalvaFen;
using Xunit;

namespace RalvaFen.Tests
{
    [Collection("env")]
    public class ConsoleTests
    {
        [Theory]
        [InlineData("nav", "Diagnostica sistema", "diagnosticPage")]
        [InlineData("centralTiles", "Salva file perduti", "recoveryPage")]
        public void NavButtonAndTileSwitchTheTab(string holder, string label, string page) => Ui.Run(f =>
        {
            // Nav buttons are read from their panel, while tiles come from the list that
            // GridLayout re-places.
            var buttons = holder == "nav" ? Priv.Get<TableLayoutPanel>(f, holder).Controls.Cast<Control>() : Priv.Get<List<Button>>(f, holder);
            Priv.Click(buttons.First(b => b.Text == label));
            Assert.Same(Priv.Get<TabPage>(f, page), Priv.Get<TabControl>(f, "tabs").SelectedTab);
        });

        /// <summary>
        /// GridLayout subtracts 10, so 1400 gives exactly 1390, the lowest width for six columns.
        /// 600 gives 590, which is below 650.
        /// </summary>
        [Theory]
        [InlineData(600, 2)]
        [InlineData(700, 3)]
        [InlineData(900, 4)]
        [InlineData(1150, 5)]
        [InlineData(1400, 6)]
        public void TileGridColumnsFollowTheWidth(int width, int columns) => Ui.Run(f =>
        {
            // Undocked, the host keeps the width the window would give it.
            var host = Priv.Get<Panel>(f, "centralGridHost");
            host.Dock = DockStyle.None; host.Width = width;
            Priv.Call(f, "GridLayout");
            var grid = Priv.Get<TableLayoutPanel>(f, "centralButtons");
            Assert.Equal(columns, grid.ColumnCount);
            // Eight tiles give ceiling division rows, for example 3 rows at 3 columns.
            Assert.Equal((8 + columns - 1) / columns, grid.RowCount);
        });

        [Fact]
        public void QuickConnectionStartsTheEngineAndRemembersTheId()
        {
            string history = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenveRio", "Assistenza", "id-recenti.txt");
            // The real history file is backed up here, then restored or deleted in the finally
            // block.
            byte[] before = File.Exists(history) ? File.ReadAllBytes(history) : null;
            // A random nine-digit id keeps an entry from an earlier run from satisfying the
            // assertions.
            string id = new Random().Next(100000000, 999999999).ToString();
            try
            {
                Ui.Run(f =>
                {
                    // The leading and inner spaces check that the id is stored with its spaces
                    // removed.
                    Priv.Get<TextBox>(f, "remoteIdQuick").Text = " " + id.Insert(3, " ");
                    Priv.Call(f, "StartQuickConnection");
                    Assert.Contains(id, Priv.Get<ListBox>(f, "recentList").Items.Cast<string>());
                    Assert.Contains(id, Priv.Get<ListBox>(f, "serverList").Items.Cast<string>());
                });
                Assert.Equal(id, File.ReadAllLines(history)[0]);
                // The log may be written after the call returns, so this polls up to 200 times 50
                // ms, which is 10 seconds.
                for (int i = 0; i < 200 && !Env.Read("sessions.log").Contains("connect " + id); i++) Thread.Sleep(50);
                Assert.Contains("connect " + id, Env.Read("sessions.log"));
            }
            finally { if (before != null) File.WriteAllBytes(history, before); else File.Delete(history); }
        }

        [Fact]
        public void OperatorSetupSetsAndRemovesTheEngineServerOptions()
        {
            string[] keys = { "custom-rendezvous-server", "relay-server", "key" };
            Func<Dictionary<string, object>> options = () => Program.Json.Deserialize<Dictionary<string, object>>(Env.Read("options.json"));
            // The first call with true clears the options, so the assertions start from a known
            // empty state.
            Program.ConfigureOperator(true);
            Program.ConfigureOperator();
            Assert.Equal("rs.renverio.example", options()["relay-server"]);
            Assert.All(keys, k => Assert.False(string.IsNullOrEmpty(options()[k] as string)));
            Program.ConfigureOperator(true);
            Assert.All(keys, k => Assert.False(options().ContainsKey(k)));
        }

        [Fact]
        public void LeavingFullScreenShowsTheFooterAgain() => Ui.Run(f =>
        {
            f.Show(); Priv.Get<Control>(f, "remoteHost").Visible = true;
            // The preview label is the control in row 3, column 0, which ToggleFullscreen treats
            // as the footer.
            var footer = Priv.Get<Label>(f, "preview");
            Priv.Call(f, "ToggleFullscreen");
            Assert.False(footer.Visible);
            Priv.Call(f, "ToggleFullscreen");
            Assert.True(footer.Visible);
        });

        [Fact]
        public void StagedFilesSkipCaseInsensitiveDuplicatesAndMissingPaths() => Ui.Run(f =>
        {
            string dir = Path.Combine(Env.Temp, "staged"); Directory.CreateDirectory(dir);
            string lower = Path.Combine(dir, "foto.jpg"), upper = Path.Combine(dir, "FOTO.JPG");
            File.WriteAllText(lower, ""); File.WriteAllText(upper, "");
            // The cast to object passes the array as one argument instead of spreading it into
            // separate arguments.
            Priv.Call(f, "AddFiles", (object)new[] { lower, upper, lower, Path.Combine(dir, "manca.txt") });
            // Only the first path is kept: the same name in different case, an exact repeat and a
            // missing file are all dropped.
            Assert.Equal(new[] { lower }, Priv.Get<List<string>>(f, "stagedFiles"));
            Assert.Equal(1, Priv.Get<ListBox>(f, "dropZone").Items.Count);
        });

        [Fact]
        public void TriageNamesTheCommandsThatFailed()
        {
            // The blocks cover the three failure kinds: a timeout, a start error, and error output
            // with an exit code. The ver block shows a success that must not be listed.
            string output = "Controllo PC locale - 01/01/2025 10:00:00\r\n" +
                "\r\n> ver\r\nMicrosoft Windows [Versione 10.0.19045]\r\n" +
                "\r\n> systeminfo\r\nTempo massimo superato (12 secondi): controllo interrotto.\r\n" +
                "\r\n> ipconfig /all\r\nErrore: file non trovato\r\n" +
                "\r\n> sc query spooler\r\n\r\nErrori del comando:\nnegato\r\nCodice uscita: 5\r\n";
            Assert.Equal("TRIAGE LOCALE - comandi da verificare:\r\n- systeminfo: tempo scaduto\r\n- ipconfig /all: avvio non riuscito\r\n- sc query spooler: ha scritto errori, codice di uscita 5",
                Priv.Call(typeof(SupportForm), "LocalTriage", output));
        }

        [Theory]
        [InlineData("Diagnostica locale: premi 'Diagnosi su questo PC'.", "nessun risultato diagnostico")]
        [InlineData("Controllo\r\n\r\n> ver\r\nMicrosoft Windows\r\n", "nessun comando ha segnalato errori")]
        public void TriageWithoutFailuresSaysSo(string output, string expected)
        {
            Assert.Contains(expected, (string)Priv.Call(typeof(SupportForm), "LocalTriage", output));
        }

        [Fact]
        public void RecoveryToggleClearsThenSelectsAllSupports() => Ui.Run(f =>
        {
            // The supports toggle is taken to be the only button in the first header panel. Every
            // box starts checked, so the first click clears them all.
            var toggle = Priv.Get<FlowLayoutPanel>(f, "recoveryPanel").Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().Single();
            var supports = Priv.Get<List<CheckBox>>(f, "supports");
            Priv.Click(toggle);
            Assert.True(supports.All(c => !c.Checked)); Assert.Equal("Seleziona tutti", toggle.Text);
            Priv.Click(toggle);
            Assert.True(supports.All(c => c.Checked)); Assert.Equal("Deseleziona tutti", toggle.Text);
        });
    }
}
