using ErpEntityLibrary;

namespace Quantum_Fast_Sell_Odeme.OdemeServisi.PrinonoGmp3
{
    /// <summary>
    /// Returns true when the device answers. errorMessage is logged with either outcome.
    /// </summary>
    internal delegate bool PrinonoTestConnectionDelegate(YazarKasaPoslar aktifpos, out string errorMessage);
}
