// Stand-in for the host POS app "Quantum Fast Sell.exe" (not rebuilt here): it only records, in
// "QuantumFastSell.log" beside itself, that it was started and with which arguments, then ends.
using System;
using System.IO;

namespace Quantum_Fast_Cell
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Record("STARTED " + string.Join(" ", args));
        }

        internal static void Record(string line)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuantumFastSell.log");
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
        }
    }
}
