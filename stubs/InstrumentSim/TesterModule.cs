// Part of the instrument stand-in (see Simulator.cs): one module of the tester.
using System;
using System.Collections.Generic;

namespace InstrumentSim
{
    /// <summary>
    /// One module of the tester stand-in: the application running on it, the settings written to
    /// it, and its count of uncorrected frames since MEAS:START.
    /// </summary>
    public class TesterModule
    {
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public string ApplicationId;
        public string Application;
        private bool measuring;
        private double uncorrectedFrames;
        private DateTime counted;

        public long UncorrectedFrames
        {
            get { return (long)uncorrectedFrames; }
        }

        /// <summary>
        /// Adds the frames lost since the last count at the rate (frames a second) that held
        /// meanwhile; called before the rate changes and before the count is read.
        /// </summary>
        public void Count(double rate)
        {
            DateTime now = DateTime.UtcNow;
            if (measuring)
            {
                uncorrectedFrames += rate * (now - counted).TotalSeconds;
            }
            counted = now;
        }

        public void StartMeasurement()
        {
            measuring = true;
            uncorrectedFrames = 0;
            counted = DateTime.UtcNow;
        }

        public void StopMeasurement()
        {
            measuring = false;
        }
    }
}
