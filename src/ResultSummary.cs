/*
 * Holds one attenuation step's readings as the instruments' text, except linkup, which is a bool.
 * The parameterless constructor leaves every string null and linkup false.
 */
namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// What one attenuation step measured, as read from the analyser and the tester.
    /// </summary>
    public class ResultSummary
    {
        public string att;
        public string osaOSNR;
        public string regisOSNR;
        public string correctedBit;
        public string uncorrectedFrames;
        public bool linkup;
        public string txPower;
        public string rxPower;

        public ResultSummary()
        {
        }

        /// <summary>
        /// Copies the eight arguments into the fields in declared order. All but one are strings,
        /// so swapped arguments at a call site still compile.
        /// </summary>
        public ResultSummary(string attText, string osaOsnr, string regisOsnr, string correctedBits, string uncorrected, bool isLinked, string tx, string rx)
        {
            att = attText;
            osaOSNR = osaOsnr;
            regisOSNR = regisOsnr;
            correctedBit = correctedBits;
            uncorrectedFrames = uncorrected;
            linkup = isLinked;
            txPower = tx;
            rxPower = rx;
        }
    }
}
