/*
 * Starts the companion window, allowing only one running instance through a named mutex.
 */
using System;
using System.Windows.Forms;

namespace Quantum_Fast_Sell_Prinono
{
    internal static class Program
    {
        /// <summary>
        /// A static field keeps the mutex alive for the whole process.
        /// </summary>
        private static System.Threading.Mutex _mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            _mutex = new System.Threading.Mutex(true, "EvroRel_QuantumFastSell_PrinonoCompanion", out createdNew);
            // Another instance already owns the mutex, so this one exits.
            if (!createdNew)
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PrinonoCompanionForm(args ?? Array.Empty<string>()));
        }
    }
}
