/*
 * Enables visual styles and GDI text rendering, then runs a JalraRa form as the main window on an
 * STA thread until it closes.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace JalraRa
{
    static class Program
    {
        [STAThread]



        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new JalraRa());
        }
    }
}
