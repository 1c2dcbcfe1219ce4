// Stand-in for Eto.Forms, which NuGet does not serve here: the controls that SnekCharmer calls, each wrapping a System.Windows.Forms control.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Eto.Drawing;
using WinForms = System.Windows.Forms;

namespace Eto.Forms
{
    public class Control
    {
        object dataContext;
        string toolTip;

        protected Control(WinForms.Control native)
        {
            ControlObject = native;
        }

        // The wrapped Windows Forms control.
        public WinForms.Control ControlObject { get; }

        /// <summary>
        /// This stub keeps only the value set on this control, and only this control's bindings
        /// hear of it; in Eto, a control without its own DataContext takes its parent's.
        /// </summary>
        public object DataContext
        {
            get => dataContext;
            set
            {
                dataContext = value;
                DataContextChanged?.Invoke();
            }
        }

        internal event Action DataContextChanged;

        // Raised with the property's name when the user changes it.
        internal event Action<string> UserChanged;

        protected void OnUserChanged(string property) => UserChanged?.Invoke(property);

        public int Width
        {
            get => ControlObject.Width;
            // Setting the width only sets a minimum width, with height 0, so the getter gives the
            // control's laid-out width, which can be larger; Eto sets the width itself.
            set => ControlObject.MinimumSize = new System.Drawing.Size(value, 0);
        }

        public string ToolTip
        {
            get => toolTip;
            set => new WinForms.ToolTip().SetToolTip(ControlObject, toolTip = value);
        }
    }

    public class Panel : Control
    {
        Control content;

        protected Panel(WinForms.Control native) : base(native)
        {
        }

        public Control Content
        {
            get => content;
            set
            {
                ControlObject.Controls.Remove(content?.ControlObject);
                content = value;
                ControlObject.Controls.Add(value.ControlObject);
                Place(value.ControlObject);
            }
        }

        // A window fills with its content.
        protected virtual void Place(WinForms.Control content) => content.Dock = WinForms.DockStyle.Fill;
    }

    public class Form : Panel
    {
        MenuBar menu;

        public Form() : base(new WinForms.Form())
        {
            Native.FormClosing += (sender, e) =>
            {
                var args = new CancelEventArgs();
                Closing?.Invoke(this, args);
                e.Cancel = args.Cancel;
            };
        }

        WinForms.Form Native => (WinForms.Form)ControlObject;

        public string Title
        {
            get => Native.Text;
            set => Native.Text = value;
        }

        public Eto.Drawing.Size ClientSize
        {
            get => new Eto.Drawing.Size(Native.ClientSize.Width, Native.ClientSize.Height);
            set => Native.ClientSize = new System.Drawing.Size(value.Width, value.Height);
        }

        public MenuBar Menu
        {
            get => menu;
            set
            {
                menu = value;
                Native.MainMenuStrip = value.CreateStrip();
                Native.Controls.Add(Native.MainMenuStrip);
            }
        }

        public event EventHandler<CancelEventArgs> Closing;

        public void Close() => Native.Close();
    }

    public class GroupBox : Panel
    {
        public GroupBox() : base(new WinForms.GroupBox { AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink })
        {
        }

        // A group box sizes itself to its content.
        protected override void Place(WinForms.Control content) => content.Location = ControlObject.DisplayRectangle.Location;

        public string Text
        {
            get => ControlObject.Text;
            set => ControlObject.Text = value;
        }
    }

    public enum BorderType
    {
        Bezel,
        Line,
        None
    }

    public class Scrollable : Panel
    {
        public Scrollable() : base(new WinForms.Panel { AutoScroll = true })
        {
        }

        // A scrollable scrolls its content down.
        protected override void Place(WinForms.Control content) => content.Dock = WinForms.DockStyle.Top;

        public BorderType Border
        {
            get => ((WinForms.Panel)ControlObject).BorderStyle == WinForms.BorderStyle.None ? BorderType.None : BorderType.Bezel;
            // Line gets the same sunken border as Bezel and reads back as Bezel, whereas Eto draws
            // a single line.
            set => ((WinForms.Panel)ControlObject).BorderStyle = value == BorderType.None ? WinForms.BorderStyle.None : WinForms.BorderStyle.Fixed3D;
        }
    }

    public class TextControl : Control
    {
        protected TextControl(WinForms.Control native) : base(native)
        {
        }

        public string Text
        {
            get => ControlObject.Text;
            set => ControlObject.Text = value;
        }
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public class Label : TextControl
    {
        public Label() : base(new WinForms.Label { AutoSize = true })
        {
        }

        public Eto.Drawing.Color TextColor
        {
            get => new Eto.Drawing.Color(ControlObject.ForeColor);
            set => ControlObject.ForeColor = value.Native;
        }

        public Eto.Drawing.Color BackgroundColor
        {
            get => new Eto.Drawing.Color(ControlObject.BackColor);
            set => ControlObject.BackColor = value.Native;
        }

        public TextAlignment TextAlignment
        {
            get => (TextAlignment)((int)((WinForms.Label)ControlObject).TextAlign / 32);
            // Setting this also centres the text vertically: Left, Center and Right map to 16 <<
            // 0, 1 and 2, which are the middle row's alignments 16, 32 and 64, and the getter
            // divides by 32 to get 0, 1 and 2 back. Eto keeps vertical alignment as a separate
            // property.
            set => ((WinForms.Label)ControlObject).TextAlign = (ContentAlignment)(16 << (int)value);
        }
    }

    public class CheckBox : TextControl
    {
        public CheckBox() : base(new WinForms.CheckBox { AutoSize = true })
        {
            Native.CheckedChanged += (sender, e) => OnUserChanged(nameof(Checked));
        }

        WinForms.CheckBox Native => (WinForms.CheckBox)ControlObject;

        public bool? Checked
        {
            get => Native.Checked;
            // This is never null here, and setting null unchecks the box; Eto's three-state check
            // box shows null as indeterminate.
            set => Native.Checked = value == true;
        }
    }

    public class Button : TextControl
    {
        public Button() : base(new WinForms.Button { AutoSize = true })
        {
            ControlObject.Click += (sender, e) => Click?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> Click;
    }

    public class ListItem
    {
        public string Text { get; set; }
        public string Key { get; set; }

        public override string ToString() => Text;
    }

    public class ListItemCollection
    {
        readonly WinForms.ComboBox comboBox;

        internal ListItemCollection(WinForms.ComboBox comboBox)
        {
            this.comboBox = comboBox;
        }

        public void Add(string text, string key) => comboBox.Items.Add(new ListItem { Text = text, Key = key });
    }

    public class DropDown : Control
    {
        public DropDown() : base(new WinForms.ComboBox { DropDownStyle = WinForms.ComboBoxStyle.DropDownList })
        {
            Items = new ListItemCollection(Native);
        }

        WinForms.ComboBox Native => (WinForms.ComboBox)ControlObject;

        public ListItemCollection Items { get; }

        public string SelectedKey
        {
            get => (Native.SelectedItem as ListItem)?.Key;
            set => Native.SelectedItem = Native.Items.Cast<ListItem>().FirstOrDefault(i => i.Key == value);
        }

        public int SelectedIndex
        {
            get => Native.SelectedIndex;
            set => Native.SelectedIndex = value;
        }
    }
}
