// Stand-in for Eto.Forms, which NuGet does not serve here: the application, menus and about box that SnekCharmer calls, on System.Windows.Forms.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace Eto.Forms
{
    public class Application
    {
        // Created on the UI thread, so that what is posted to it runs there once the message loop runs.
        readonly WindowsFormsSynchronizationContext uiContext = new WindowsFormsSynchronizationContext();

        public Application()
        {
            Instance = this;
        }

        public static Application Instance { get; private set; }

        /// <summary>
        /// Always Control in this stub, whereas Eto gives the platform's usual modifier, which is
        /// Command on macOS.
        /// </summary>
        public Keys CommonModifier => Keys.Control;

        public void AsyncInvoke(Action action)
        {
            uiContext.Post(state => action(), null);
        }

        public void Run(Form form)
        {
            WinForms.Application.Run((WinForms.Form)form.ControlObject);
        }
    }

    [Flags]
    public enum Keys
    {
        Q = 0x51,
        Control = 0x20000
    }

    public class Command
    {
        public string MenuText { get; set; }
        public Keys Shortcut { get; set; }
        public event EventHandler<EventArgs> Executed;

        public static implicit operator MenuItem(Command command)
        {
            var item = new ButtonMenuItem { Text = command.MenuText };
            item.Item.ShortcutKeys = (WinForms.Keys)command.Shortcut;
            item.Item.Click += (sender, e) => command.Executed?.Invoke(command, EventArgs.Empty);
            return item;
        }
    }

    public abstract class MenuItem
    {
        internal readonly ToolStripMenuItem Item = new ToolStripMenuItem();
    }

    public class ButtonMenuItem : MenuItem
    {
        public string Text
        {
            get => Item.Text;
            set => Item.Text = value;
        }
    }

    public class MenuBar
    {
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();
        public Collection<MenuItem> ApplicationItems { get; } = new Collection<MenuItem>();
        public MenuItem QuitItem { get; set; }
        public MenuItem AboutItem { get; set; }

        // Off OS X the application items and Quit go into the File menu, About into the Help menu.
        internal MenuStrip CreateStrip()
        {
            var strip = new MenuStrip();
            strip.Items.AddRange(Items.Select(i => i.Item).ToArray());
            var file = Submenu(strip, "&File");
            file.DropDownItems.AddRange(ApplicationItems.Select(i => i.Item).ToArray());
            if (QuitItem != null)
            {
                file.DropDownItems.Add(new ToolStripSeparator());
                file.DropDownItems.Add(QuitItem.Item);
            }
            if (AboutItem != null)
                Submenu(strip, "&Help").DropDownItems.Add(AboutItem.Item);
            return strip;
        }

        static ToolStripMenuItem Submenu(MenuStrip strip, string text)
        {
            var menu = strip.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);
            if (menu == null)
                strip.Items.Add(menu = new ToolStripMenuItem(text));
            return menu;
        }
    }

    public class AboutDialog
    {
        public void ShowDialog(Control parent)
        {
            var program = Assembly.GetEntryAssembly().GetName();
            // This stub shows a plain message box with the entry assembly's name and version,
            // whereas Eto opens its own about window built from the dialog's settings.
            MessageBox.Show(parent.ControlObject, program.Name + "\nVersion " + program.Version, "About " + program.Name);
        }
    }
}
