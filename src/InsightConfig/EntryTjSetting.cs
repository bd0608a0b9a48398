/*
 * Ties one parameter to a text entry: the entry starts with the parameter's value as text, every
 * edit reports a change, and SetValue hands the entry's text over unchanged, returning the
 * parameter's own result.
 */
using System;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// Free text in an entry; any text is valid.
    /// </summary>
    public class EntryTjSetting : TjSetting
    {
        protected Entry _entry;

        public EntryTjSetting(string param_name, Config config, Entry entry, System.Action changed)
            : base(param_name, config, changed)
        {
            _entry = entry;
            _entry.Text = _param.ValueAsString();
            _entry.Changed += (sender, e) => _changed();
        }

        public override bool Validate()
        {
            return true;
        }

        public override bool SetValue()
        {
            return _param.SetValue(_entry.Text);
        }
    }
}
