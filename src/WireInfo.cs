/*
 * Holds one wire's reference data as public fields that callers fill and read directly;
 * SelectedSection chooses which cross-section is used when selecting a wire.
 */
namespace SipCalc
{
    /// <summary>Характеристики провода</summary>
    public class WireInfo
    {
        public string Mark;
        public string Type;
        public string WireClass;
        public int Cores;
        public int WiresInLine;
        public double PhaseS;
        public double Smech;
        public double Diameter;
        public double Mass;
        public double Break;
        public double ElasticModulus;
        public double Alpha;
        public double Resistance;
        public double Reactance;
        public double Iadm;
        public double SigMax;
        public double AverageStress;
        public double Tmax;

        /// <summary>Сечение для выбора: для СИП-2 - несущая жила, иначе фазная</summary>
        public double SelectedSection
        {
            // This is an exact string match. Only a Type equal to "СИП-2" uses the load-bearing
            // core section Smech; every other type, including null, uses PhaseS.
            get { return Type == "СИП-2" ? Smech : PhaseS; }
        }
    }
}
