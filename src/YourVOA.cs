using System.Globalization;

namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// A model of the user's own: plain SCPI attenuation and wavelength commands.
    /// </summary>
    public class YourVOA : AttSCPI
    {
        public override string Attenuation(double att)
        {
            return "SOUR:ATT " + att.ToString("F2", CultureInfo.InvariantCulture);
        }

        public override string Wavelength(double wavelength)
        {
            return "SOUR:WAV " + wavelength.ToString("F2", CultureInfo.InvariantCulture) + "NM";
        }

        public override string Init()
        {
            return "";
        }
    }
}
