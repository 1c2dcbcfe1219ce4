// Stand-in for Eto.Forms, which NuGet does not serve here: its TableLayout, on a System.Windows.Forms TableLayoutPanel.
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using WinForms = System.Windows.Forms;

namespace Eto.Forms
{
    public class TableCell
    {
        public TableCell(Control control, bool scaleWidth = false)
        {
            Control = control;
            ScaleWidth = scaleWidth;
        }

        public Control Control { get; }
        public bool ScaleWidth { get; }

        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        public TableRow(params TableCell[] cells)
        {
            // A null cell is an empty cell that takes the spare width.
            Cells = cells.Select(c => c ?? new TableCell(null, true)).ToArray();
        }

        public TableCell[] Cells { get; }

        public static implicit operator TableRow(Control control) => new TableRow(control);
    }

    public class TableLayout : Control
    {
        Size spacing;

        public TableLayout() : base(new WinForms.TableLayoutPanel { AutoSize = true })
        {
            Rows = new RowCollection(this);
        }

        public Collection<TableRow> Rows { get; }

        public Size Spacing
        {
            get => spacing;
            set
            {
                spacing = value;
                Arrange();
            }
        }

        public Padding Padding
        {
            get => new Padding(ControlObject.Padding.Left, ControlObject.Padding.Top, ControlObject.Padding.Right, ControlObject.Padding.Bottom);
            set => ControlObject.Padding = value.Native;
        }

        // Lays the rows out again: a null row, or a row's null cell, is a spacer that takes the spare room;
        // with no spacer or scaled cell, the last row and the last column take it.
        void Arrange()
        {
            var panel = (WinForms.TableLayoutPanel)ControlObject;
            panel.SuspendLayout();
            panel.Controls.Clear();
            panel.RowStyles.Clear();
            panel.ColumnStyles.Clear();
            panel.RowCount = Rows.Count;
            panel.ColumnCount = Rows.Select(r => r?.Cells.Length ?? 0).DefaultIfEmpty().Max();
            bool scaledRows = Rows.Contains(null);
            for (int y = 0; y < panel.RowCount; y++)
            {
                bool scaled = scaledRows ? Rows[y] == null : y == panel.RowCount - 1;
                panel.RowStyles.Add(scaled ? new WinForms.RowStyle(WinForms.SizeType.Percent, 100) : new WinForms.RowStyle(WinForms.SizeType.AutoSize));
            }
            bool scaledColumns = Rows.Any(r => r != null && r.Cells.Any(c => c.ScaleWidth));
            for (int x = 0; x < panel.ColumnCount; x++)
            {
                bool scaled = scaledColumns ? Rows.Any(r => r != null && x < r.Cells.Length && r.Cells[x].ScaleWidth) : x == panel.ColumnCount - 1;
                panel.ColumnStyles.Add(scaled ? new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100) : new WinForms.ColumnStyle(WinForms.SizeType.AutoSize));
            }
            for (int y = 0; y < panel.RowCount; y++)
            {
                for (int x = 0; Rows[y] != null && x < Rows[y].Cells.Length; x++)
                {
                    var control = Rows[y].Cells[x].Control?.ControlObject;
                    if (control == null)
                        continue;
                    control.Dock = WinForms.DockStyle.Fill;
                    // Eto puts spacing only between cells, but here each control gets half the
                    // spacing on every side, so the table's edges also get half a spacing, and an
                    // odd spacing such as 5 leaves 2 + 2 = 4 between cells.
                    control.Margin = new WinForms.Padding(spacing.Width / 2, spacing.Height / 2, spacing.Width / 2, spacing.Height / 2);
                    panel.Controls.Add(control, x, y);
                }
            }
            panel.ResumeLayout();
        }

        class RowCollection : Collection<TableRow>
        {
            readonly TableLayout layout;

            public RowCollection(TableLayout layout)
            {
                this.layout = layout;
            }

            protected override void InsertItem(int index, TableRow item)
            {
                base.InsertItem(index, item);
                layout.Arrange();
            }
        }
    }
}
