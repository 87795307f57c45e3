namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// The command text of one attenuator model; each method returns the command to send, or ""
    /// where the model needs none.
    /// </summary>
    public abstract class AttSCPI
    {
        /// <summary>Command that sets the attenuation in dB.</summary>
        public abstract string Attenuation(double att);

        /// <summary>Command that sets the wavelength in nm.</summary>
        public abstract string Wavelength(double wavelength);

        /// <summary>Command sent once after the wavelength is set.</summary>
        public abstract string Init();
    }
}
