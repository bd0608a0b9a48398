using System;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// A parameter whose value is one of the combo's texts. A value that is not in the combo
    /// leaves nothing chosen, which is invalid until one is.
    /// </summary>
    public class ComboTjSetting : TjSetting
    {
        ComboBox _combo;

        public ComboTjSetting(string param_name, Config config, ComboBox combo, System.Action changed)
            : base(param_name, config, changed)
        {
            _combo = combo;
            string value = _param.ValueAsString();
            TreeIter iter;
            for (int i = 0; _combo.Model.IterNthChild(out iter, i); i++)
                if ((string)_combo.Model.GetValue(iter, 0) == value)
                    _combo.Active = i;
            _combo.Changed += (sender, e) => _changed();
        }

        public override bool Validate()
        {
            return _combo.Active >= 0;
        }

        public override bool SetValue()
        {
            return _param.SetValue(_combo.ActiveText);
        }
    }
}
