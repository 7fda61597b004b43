// Stand-in for the host POS app's e-Adisyon print (Quantum_Fast_Cell.ModulEdevlet.EDonusum.MakbuzBasMatbu), which
// BranoRen loads by reflection from "Quantum Fast Sell.exe" beside itself: it prints nothing, it only records the
// request in "QuantumFastSell.log" beside the exe.
namespace Quantum_Fast_Cell.ModulEdevlet
{
    public class EDonusum
    {
        public void MakbuzBasMatbu(int adisyonId, bool secenek1, bool secenek2)
        {
            Program.Record("MakbuzBasMatbu AdisyonId=" + adisyonId + " " + secenek1 + " " + secenek2);
        }
    }
}
