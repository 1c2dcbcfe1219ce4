/*
 * Starts an Eto application that runs a MainForm as its window.
 */
using Eto.Forms;
using System;

namespace SnekCharmerEto
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new Application().Run(new MainForm());
        }
    }
}
