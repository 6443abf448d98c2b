/*
 * Marks the entry point single-threaded apartment and sets process-wide Windows Forms rendering
 * defaults.
 */
using System;
using System.Windows.Forms;

namespace USBShareSDKFAQG
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
