// Stand-in for Eto.Forms/Eto.Drawing, drawn with Windows Forms: StackLayout as a one-row or one-column TableLayoutPanel.
using System.Collections.ObjectModel;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false)
        {
            Control = control;
            Expand = expand;
        }

        public Control Control { get; set; }

        public bool Expand { get; set; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Control
    {
        private Orientation _orientation = Orientation.Vertical;
        private int _spacing;

        public StackLayout() : base(new WF.TableLayoutPanel { AutoSize = true, AutoSizeMode = WF.AutoSizeMode.GrowAndShrink })
        {
            Items = new ItemCollection(this);
        }

        public Orientation Orientation
        {
            get => _orientation;
            set { _orientation = value; Arrange(); }
        }

        public int Spacing
        {
            get => _spacing;
            set { _spacing = value; Arrange(); }
        }

        public Collection<StackLayoutItem> Items { get; }

        // Rebuilds the table: expanded items take the spare room, the rest keep their own size.
        private void Arrange()
        {
            var table = (WF.TableLayoutPanel)Native;
            bool vertical = _orientation == Orientation.Vertical;
            table.SuspendLayout();
            table.Controls.Clear();
            table.RowStyles.Clear();
            table.ColumnStyles.Clear();
            table.RowCount = vertical ? Math.Max(1, Items.Count) : 1;
            table.ColumnCount = vertical ? 1 : Math.Max(1, Items.Count);
            if (vertical)
                table.ColumnStyles.Add(new WF.ColumnStyle(WF.SizeType.Percent, 100f));
            else
                table.RowStyles.Add(new WF.RowStyle(WF.SizeType.Percent, 100f));
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                bool expand = item?.Expand == true;
                if (vertical)
                    table.RowStyles.Add(expand ? new WF.RowStyle(WF.SizeType.Percent, 100f) : new WF.RowStyle(WF.SizeType.AutoSize));
                else
                    table.ColumnStyles.Add(expand ? new WF.ColumnStyle(WF.SizeType.Percent, 100f) : new WF.ColumnStyle(WF.SizeType.AutoSize));
                if (item?.Control == null)
                    continue;
                var native = item.Control.Native;
                native.Anchor = vertical ? WF.AnchorStyles.Top | WF.AnchorStyles.Left : WF.AnchorStyles.Left;
                native.Dock = expand ? WF.DockStyle.Fill : WF.DockStyle.None;
                native.Margin = i == 0 ? WF.Padding.Empty
                    : vertical ? new WF.Padding(0, _spacing, 0, 0) : new WF.Padding(_spacing, 0, 0, 0);
                table.Controls.Add(native, vertical ? 0 : i, vertical ? i : 0);
            }
            table.ResumeLayout(true);
        }

        /// <summary>
        /// Removing or replacing an item does not rearrange the table in this stub, unlike Eto,
        /// which lays out again on any change to Items.
        /// </summary>
        private sealed class ItemCollection : Collection<StackLayoutItem>
        {
            private readonly StackLayout _owner;

            public ItemCollection(StackLayout owner) { _owner = owner; }

            protected override void InsertItem(int index, StackLayoutItem item) { base.InsertItem(index, item); _owner.Arrange(); }

            protected override void ClearItems() { base.ClearItems(); _owner.Arrange(); }
        }
    }
}
