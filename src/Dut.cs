namespace Rendalor.Examples.ZrTest
{
    /// <summary>
    /// A device under test read from duts.txt: its name, shown in the DUT lists, and its type (ZR, ZR+ or other).
    /// </summary>
    public class Dut
    {
        private readonly string dutName;

        public Dut(string name, string type)
        {
            dutName = name;
            Type = type;
        }

        public string Type { get; }

        public override string ToString()
        {
            return dutName;
        }
    }
}
