using System;
using System.Windows.Forms;
using Quantum_Fast_Sell_Odeme.OdemeServisi;

namespace Quantum_Fast_Sell_Odeme
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new OdemeServisiForm());
        }
    }
}
