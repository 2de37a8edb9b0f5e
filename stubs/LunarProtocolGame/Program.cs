// Stand-in for the game (LunarProtocolGame.exe), a host program that is not rebuilt here. It only
// shows, and writes to standard output, the folder it was started in and the arguments it was
// given, and ends when its window is closed.
using System;
using System.IO;
using System.Windows.Forms;

namespace Lunar.Game
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string line = Directory.GetCurrentDirectory() + " | " + string.Join(" | ", args);
            Console.WriteLine(line);
            Console.Out.Flush();
            Form form = new Form { Text = "LunarProtocolGame", Width = 640, Height = 120 };
            form.Controls.Add(new Label { Text = line, Dock = DockStyle.Fill });
            Application.Run(form);
        }
    }
}
