/*
 * Command text for another attenuator model: colon-prefixed headers, two decimals with DB or NM
 * suffixes, and an Init command that sets the output state on.
 */
using System.Globalization;

namespace Rendalor.Examples.ZrTest
{
    public class VOA1002 : AttSCPI
    {
        public override string Attenuation(double att)
        {
            return ":INP:ATT " + att.ToString("F2", CultureInfo.InvariantCulture) + "DB";
        }

        public override string Wavelength(double wavelength)
        {
            // For example, 1550.12 gives ":INP:WAV 1550.12NM".
            return ":INP:WAV " + wavelength.ToString("F2", CultureInfo.InvariantCulture) + "NM";
        }

        public override string Init()
        {
            return ":OUTP:STAT ON";
        }
    }
}
