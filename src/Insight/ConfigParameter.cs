using System;

namespace Insight
{
    /// <summary>
    /// One field of a switching configuration: NumBits bits holding Value / Resolution. A Combo
    /// field holds the key of an entry of the GateDrive table of the same Name (rg_on, ...); its
    /// Min and Max are then set from that table.
    /// </summary>
    public class ConfigParameter
    {
        public enum CfgParamType
        {
            Numeric = 0,
            Combo
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Units { get; private set; }
        public CfgParamType Type { get; private set; }
        public int NumBits { get; private set; }
        public double Resolution { get; private set; }
        public double Value { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }

        public ConfigParameter(string name, string description, string units, CfgParamType type,
                               int numbits, double resolution, double min, double max, double value)
        {
            Name = name;
            Description = description;
            Units = units;
            Type = type;
            NumBits = numbits;
            Resolution = resolution;
            Min = min;
            Max = max;
            Value = value;
        }

        /// <summary>
        /// The same text a tree-view cell holds, read back with Convert.ToDouble.
        /// </summary>
        public string ValueAsString()
        {
            return Value.ToString();
        }

        /// <summary>
        /// Rounds to the nearest step that can be stored.
        /// </summary>
        public double TruncateValue(double val)
        {
            return FromSteps(Math.Round(val / Resolution, MidpointRounding.AwayFromZero));
        }

        public uint Raw
        {
            get { return (uint)Math.Round(Value / Resolution); }
        }

        public double FromRaw(uint raw)
        {
            return FromSteps(raw);
        }

        /// <summary>
        /// The final rounding gives the double nearest to the decimal step (0.3, not 3 * 0.1), so
        /// the value survives ToString and Convert.ToDouble unchanged.
        /// </summary>
        private double FromSteps(double steps)
        {
            return Math.Round(steps * Resolution, 9);
        }

        /// <summary>
        /// A value the field can hold: a combo key below 2^NumBits, a numeric within Min..Max on
        /// a step.
        /// </summary>
        public bool IsValid(double val)
        {
            if (Type == CfgParamType.Combo)
                return val >= 0 && val < (1 << NumBits) && val == Math.Floor(val);
            return val >= Min && val <= Max && val == TruncateValue(val);
        }

        public void Print()
        {
            Console.WriteLine(String.Format("  {0,-20} {1,-40} {2,10} {3} ({4}..{5}, {6} bits)",
                                            Name, Description, ValueAsString(), Units, Min, Max, NumBits));
        }
    }
}
