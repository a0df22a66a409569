using System;
using System.Windows.Forms;
using PelsaTor.Forms;
using PelsaTor.Helpers;

namespace PelsaTor
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            PdfFontResolver.Register();
            Application.Run(new MainForm { InitialLicenseStatus = LicenseCheck.GetCachedStatus() });
        }
    }
}
