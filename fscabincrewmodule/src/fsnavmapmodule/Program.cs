/*
 * Entry point that runs the module's main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace fsnavmapmodule
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new fscabincrewmodule.main());
        }
    }
}
