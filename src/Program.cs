/*
 * Any argument runs the command-line mode and returns its exit code; with none, the windowed
 * application starts, shows unhandled UI-thread exceptions in a message box, and returns 0.
 */
using System;
using System.Windows.Forms;

namespace TalriVia.SqlYonetici
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                return Komut.Calistir(args);   // gözsüz mod
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) =>
                MessageBox.Show(e.Exception.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Run(new AnaForm());
            return 0;
        }
    }
}
