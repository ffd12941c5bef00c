// Stand-in for the installed CMReportNET application (not part of this project): the release
// stand-in packs it, and the setup starts it after installing. Its window shows where it runs.
using System;
using System.IO;
using System.Windows.Forms;

namespace CMReportNET
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new Form { Text = Application.ExecutablePath, Width = 640, Height = 160,
                Controls = { new Label { Dock = DockStyle.Fill, Text = "Çalışma klasörü: " + Directory.GetCurrentDirectory() } } });
        }
    }
}
