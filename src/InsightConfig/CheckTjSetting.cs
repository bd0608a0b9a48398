/*
 * Ties one parameter to a check button: the button starts ticked only when the parameter reads
 * exactly "Enabled", each toggle reports a change, and SetValue writes "Enabled" or "Disabled"
 * back.
 */
using System;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// An enable parameter on a check button.
    /// </summary>
    public class CheckTjSetting : TjSetting
    {
        CheckButton _check;

        public CheckTjSetting(string param_name, Config config, CheckButton check, System.Action changed)
            : base(param_name, config, changed)
        {
            _check = check;
            _check.Active = _param.ValueAsString() == "Enabled";
            _check.Toggled += (sender, e) => _changed();
        }

        public override bool Validate()
        {
            // Both button states map to a legal value.
            return true;
        }

        public override bool SetValue()
        {
            return _param.SetValue(_check.Active ? "Enabled" : "Disabled");
        }
    }
}
