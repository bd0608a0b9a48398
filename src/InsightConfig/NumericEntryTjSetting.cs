using System;
using System.Globalization;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// One number, or a comma separated list of as many numbers as the parameter holds, each of
    /// the parameter's type and within its range.
    /// </summary>
    public class NumericEntryTjSetting : EntryTjSetting
    {
        public NumericEntryTjSetting(string param_name, Config config, Entry entry, System.Action changed)
            : base(param_name, config, entry, changed)
        {
        }

        public override bool Validate()
        {
            dynamic param = _param;
            Type type = ((Array)param.Value).GetType().GetElementType();
            string[] items = _entry.Text.Split(',');
            if (items.Length != param.NElems)
                return false;

            try
            {
                foreach (string item in items)
                {
                    // The same conversion the parameter makes, in its en-US culture
                    dynamic value = Convert.ChangeType(item, type, new CultureInfo("en-US", false));
                    if (param.Range != null && !param.Range.Contains(value))
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
