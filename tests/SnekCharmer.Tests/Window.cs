/*
 * Opens MainForm as Program does, optionally on a SnekBoard installed through SnekBoardList with
 * its log captured. The test thread pumps the WinForms message loop itself in WaitFor, instead of
 * calling Run. Controls are found by their text anywhere in the form's tree. Parallel test runs
 * are turned off for the assembly, so windows and boards from different tests never overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SnekCharmerEto;
using SnekStandIn;
using Xunit;
using WinForms = System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnekCharmer.Tests
{
    // The real MainForm, started as Program starts it, on the stand-in board (installed as SnekStandIn.exe does) or on none.
    sealed class Window : IDisposable
    {
        readonly StringWriter log = new StringWriter();

        public Window(SnekBoard board = null)
        {
            Board = board;
            if (board != null)
            {
                // The board writes through a synchronized wrapper, so writes from several threads
                // do not interleave inside the StringWriter.
                board.Log = TextWriter.Synchronized(log);
                SnekBoardList.Install(board);
            }
            new Eto.Forms.Application();
            Form = new MainForm();
            // Showing the native form, instead of Run, keeps the test thread free to drive the
            // form and pump its messages.
            Form.ControlObject.Show();
        }

        public SnekBoard Board { get; }
        public MainForm Form { get; }
        public string Log => log.ToString();

        // Runs the message loop until the condition holds.
        public void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The test fails after ten seconds. DoEvents lets the form's handlers run between
                // checks, 5 ms apart.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                WinForms.Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public T Find<T>(string text) where T : WinForms.Control
        {
            // The search is depth-first, parent before children. It returns the first control
            // whose Text matches exactly, or null if none does.
            return Controls(Form.ControlObject).OfType<T>().FirstOrDefault(c => c.Text == text);
        }

        // The dropdown beside a setting's name.
        public WinForms.ComboBox Setting(string name)
        {
            var label = Find<WinForms.Label>(name);
            // This expects the label inside a TableLayoutPanel with its dropdown in column 1 of
            // the same row. Any other layout throws on a cast.
            var layout = (WinForms.TableLayoutPanel)label.Parent;
            return (WinForms.ComboBox)layout.GetControlFromPosition(1, layout.GetRow(label));
        }

        public bool Connected => Find<WinForms.Label>("Snek Connected") != null;

        static System.Collections.Generic.IEnumerable<WinForms.Control> Controls(WinForms.Control parent)
        {
            return parent.Controls.Cast<WinForms.Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        public void Dispose()
        {
            // Unplugging the board after closing ends this test's connection before the next test
            // installs its own board.
            Form.Close();
            if (Board != null)
                Board.Plugged = false;
        }
    }
}
