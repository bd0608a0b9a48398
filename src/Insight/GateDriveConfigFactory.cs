using System;
using System.Collections.Generic;
using System.Linq;

using CfgParamType = Insight.ConfigParameter.CfgParamType;

namespace Insight
{
    /// <summary>
    /// The product database: the switching configuration layout of each supported CPLD part
    /// number, with each parameter's default value.
    /// </summary>
    public static class GateDriveConfigFactory
    {
        private static readonly Dictionary<string, Func<GateDriveConfig>> _products = new Dictionary<string, Func<GateDriveConfig>>
        {
            { "PLD-1001-A", Layout1001 }
        };

        /// <summary>
        /// False, with cfg null, for a part number not in the database (the drive is then
        /// "unsupported").
        /// </summary>
        public static bool GetConfig(string pld_part_number, out GateDriveConfig cfg)
        {
            Func<GateDriveConfig> layout;
            cfg = null;
            if (pld_part_number == null || !_products.TryGetValue(pld_part_number, out layout))
                return false;
            cfg = layout();
            return true;
        }

        public static string DescrsDescription()
        {
            return _products.Count + " part number(s): " +
                String.Join(", ", _products.Select(p => p.Key + " (" + p.Value().Name() + ")"));
        }

        // Combo parameters hold the key of a GateDrive table entry (NumBits bits, 2^NumBits
        // entries); their units are those of the table.
        private static ConfigParameter Combo(string name, string descr, string units)
        {
            return new ConfigParameter(name, descr, units, CfgParamType.Combo, 4, 1, 0, 15, 0);
        }

        private static ConfigParameter Numeric(string name, string descr, string units, int numbits,
                                               double resolution, double min, double max, double value)
        {
            return new ConfigParameter(name, descr, units, CfgParamType.Numeric, numbits, resolution, min, max, value);
        }

        private static GateDriveConfig Layout1001()
        {
            return new GateDriveConfig("GD-1001 switching configuration", 0x1001, new List<ConfigParameter>
            {
                Combo("rg_on", "Turn-on gate resistance", "ohms"),
                Combo("rg_off", "Turn-off gate resistance", "ohms"),
                Combo("rg_soft_off", "Soft turn-off gate resistance", "ohms"),
                Combo("gate_emitter_caps", "Gate-emitter capacitance", "nF"),
                Combo("high_vce_rg_off", "High Vce turn-off gate resistance", "ohms"),
                Numeric("desat_threshold", "Desaturation threshold", "V", 7, 0.1, 2.0, 10.0, 7.0),
                Numeric("desat_blanking", "Desaturation blanking time", "µs", 6, 0.1, 0.5, 6.0, 2.0),
                Numeric("dead_time", "Dead time", "µs", 8, 0.05, 0.0, 10.0, 2.0),
                Numeric("min_pulse_width", "Minimum pulse width", "ns", 8, 10, 0, 2000, 500),
                Numeric("uvlo_threshold", "Undervoltage lockout threshold", "V", 5, 0.5, 8.0, 15.5, 12.0),
                Numeric("fault_hold_time", "Fault hold-off time", "ms", 8, 1, 1, 250, 10),
                Numeric("fault_retries", "Automatic restarts after a fault", "", 3, 1, 0, 7, 0)
            });
        }
    }
}
