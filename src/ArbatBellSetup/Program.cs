/*
 * Entry point of the setup program, which only runs the uninstaller.
 */
using System;

namespace ArbatBellSetup
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Uninstaller.Run();
        }
    }
}
