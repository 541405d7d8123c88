/*
 * Lays out the central tile grid and switches the form in and out of fullscreen. AddTile places
 * each tile in a four-column grid and records it in centralTiles. GridLayout later uses that list
 * to rebuild the grid for the host's current width. ToggleFullscreen saves window and row state on
 * entry, hides the surrounding chrome and collapses its rows. On exit it restores the same values,
 * then refits the embedded desktop.
 */
using System;
using System.Linq;
using System.Windows.Forms;
namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        /// <summary>
        /// The tile's position follows centralIndex in four columns, so the grid must have four
        /// columns when tiles are added. Each tile gets its own ToolTip.
        /// </summary>
        private void AddTile(string label, TecnoPage page, string description)
        {
            Button button = MakeTileButton(label);
            button.FlatAppearance.BorderSize = 0;
            button.Click += delegate { tabs.SelectedTab = page; };
            ToolTip tooltip = new ToolTip();
            tooltip.SetToolTip(button, description);
            centralButtons.Controls.Add(button, centralIndex % 4, centralIndex / 4);
            centralTiles.Add(button);
            centralIndex++;
        }

        private void GridLayout()
        {
            // Ten pixels are held back from the host width, with a floor of 1.
            int available = Math.Max(1, centralGridHost.ClientSize.Width - 10);
            // A 1000-pixel host gives available = 990, which falls in the 860–1119 band and yields
            // 4 columns.
            int columns = available >= 1390 ? 6 : available >= 1120 ? 5 : available >= 860 ? 4 : available >= 650 ? 3 : 2;
            // This is a rounding-up division: 8 tiles in 4 columns give (8 + 3) / 4 = 2 rows, and
            // 9 tiles give 3.
            int rows = (centralTiles.Count + columns - 1) / columns;
            // The grid is rebuilt only when the column or row count changes, so a resize within
            // the same band costs nothing.
            if (centralButtons.ColumnCount != columns || centralButtons.RowCount != rows)
            {
                centralButtons.SuspendLayout();
                centralButtons.ColumnStyles.Clear();
                centralButtons.RowStyles.Clear();
                centralButtons.ColumnCount = columns;
                centralButtons.RowCount = rows;
                for (int c = 0; c < columns; c++) centralButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F / columns));
                for (int r = 0; r < rows; r++) centralButtons.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                // Tiles are removed and re-added from centralTiles in order, so they keep their
                // row-major sequence under the new column count.
                centralButtons.Controls.Clear();
                for (int i = 0; i < centralTiles.Count; i++)
                    centralButtons.Controls.Add(centralTiles[i], i % columns, i / columns);
                centralButtons.ResumeLayout(true);
            }
            // Each row is a fixed 54 pixels, so 2 rows with zero vertical padding need 108. The
            // height is set even when no rebuild happened.
            int neededHeight = rows * 54 + centralButtons.Padding.Vertical;
            if (centralButtons.Height != neededHeight) centralButtons.Height = neededHeight;
        }
        private void ToggleFullscreen()
        {
            // Entering fullscreen requires an embedded desktop, but leaving is always allowed.
            if (!tnFullScreen && !remoteHost.Visible)
            {
                MessageBox.Show("Incorpora prima il desktop RustDesk autorizzato.", "RenveRio | Schermo intero");
                return;
            }
            layout.SuspendLayout();
            dash.SuspendLayout();
            try
            {
                if (!tnFullScreen)
                {
                    // Save window and layout state.
                    tnSavedBorder = FormBorderStyle;
                    tnSavedState = WindowState;
                    tnSavedBounds = Bounds;
                    // Rows 0, 1 and 3 of layout and rows 0 and 1 of dash are the ones zeroed
                    // below. Their heights must be saved first to be restored on exit.
                    tnRow0 = layout.RowStyles[0].Height;
                    tnRow1 = layout.RowStyles[1].Height;
                    tnRow3 = layout.RowStyles[3].Height;
                    tnDash0 = dash.RowStyles[0].Height;
                    tnDash1 = dash.RowStyles[1].Height;
                    tnFullScreen = true;
                    header.Visible = false;
                    nav.Visible = false;
                    actionGrid.Visible = false;
                    quickGrid.Visible = false;
                    // The footer is still visible at this point, so a lookup by position finds it.
                    Control footer = layout.GetControlFromPosition(0, 3);
                    if (footer != null) footer.Visible = false;
                    layout.RowStyles[0].Height = 0; layout.RowStyles[1].Height = 0; layout.RowStyles[3].Height = 0;
                    dash.RowStyles[0].Height = 0; dash.RowStyles[1].Height = 0;
                    // Going back to Normal before removing the border and maximizing again makes
                    // the maximized size apply to the borderless frame.
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                    fullscreen.Text = "ESCI DA TUTTO SCHERMO";
                }
                else
                {
                    // Restore window and layout state.
                    tnFullScreen = false;
                    // The window drops to Normal before the saved border returns, so the saved
                    // state is applied afterwards to the restored frame.
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = tnSavedBorder;
                    layout.RowStyles[0].Height = tnRow0; layout.RowStyles[1].Height = tnRow1; layout.RowStyles[3].Height = tnRow3;
                    dash.RowStyles[0].Height = tnDash0; dash.RowStyles[1].Height = tnDash1;
                    header.Visible = true;
                    nav.Visible = true;
                    actionGrid.Visible = true;
                    quickGrid.Visible = true;
                    // GetControlFromPosition skips hidden controls, so the hidden footer is found
                    // by the cell it was placed in.
                    Control footer = layout.Controls.Cast<Control>().FirstOrDefault(c => layout.GetCellPosition(c) == new TableLayoutPanelCellPosition(0, 3));
                    if (footer != null) footer.Visible = true;
                    WindowState = tnSavedState;
                    // Saved bounds are restored only for a window that was Normal, since a
                    // maximized or minimized window is sized by its state.
                    if (tnSavedState == FormWindowState.Normal) Bounds = tnSavedBounds;
                    fullscreen.Text = "SCHERMO INTERO";
                }
            }
            finally
            {
                // Layout resumes in finally, so an error during the switch does not leave both
                // panels suspended.
                dash.ResumeLayout(true);
                layout.ResumeLayout(true);
            }
            // The screen is laid out again before Fit, so the host is sized against the new area.
            screen.PerformLayout();
            remoteHost.Fit();
        }
    }
}
