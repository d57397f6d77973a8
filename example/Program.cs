/*
 * Example host: loads the measure points from a data file (points.json by default) and the
 * plug-in, and shows its main window. Usage: ExampleHost.exe [data file]
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ExampleHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new HostWindow(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "points.json")));
        }
    }
}
