/*
 * Command text for one attenuator model: bare ATT and WVL headers, numbers with no unit suffix,
 * and no Init command.
 */
using System.Globalization;

namespace Rendalor.Examples.ZrTest
{
    public class MN9610B : AttSCPI
    {
        public override string Attenuation(double att)
        {
            return "ATT " + att.ToString("F2", CultureInfo.InvariantCulture);
        }

        public override string Wavelength(double wavelength)
        {
            // F0 rounds to whole nanometres, so 1550.6 gives "WVL 1551".
            return "WVL " + wavelength.ToString("F0", CultureInfo.InvariantCulture);
        }

        public override string Init()
        {
            return "";
        }
    }
}
