// Stand-in for the Snek board: starts SnekCharmer, unchanged, on the stand-in board, prints what the board is told
// and plays the cabinet from standard input: "S B0 B1 B2 B3" (hex) sets sensor S's state bytes, "unplug" and "plug".
using System;
using System.Linq;
using System.Threading;

namespace SnekStandIn
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var board = new SnekBoard { Log = Console.Out };
            SnekBoardList.Install(board);
            new Thread(() => PlayCabinet(board)) { IsBackground = true }.Start();
            typeof(SnekCharmerEto.MainForm).Assembly.EntryPoint.Invoke(null, null);
        }

        static void PlayCabinet(SnekBoard board)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (line.Trim() == "unplug" || line.Trim() == "plug")
                        board.Plugged = line.Trim() == "plug";
                    else if (words.Length == 5)
                        words.Skip(1).Select(b => Convert.ToByte(b, 16)).ToArray().CopyTo(board.Sensors[int.Parse(words[0]) - 1], 0);
                    else if (words.Length > 0)
                        Console.WriteLine("? expected: S B0 B1 B2 B3, unplug or plug");
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + e.Message);
                }
            }
        }
    }
}
