using System;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// Text with a fixed room on the board: it must be shorter than the parameter's size.
    /// </summary>
    public class CharTjSetting : EntryTjSetting
    {
        public CharTjSetting(string param_name, Config config, Entry entry, System.Action changed)
            : base(param_name, config, entry, changed)
        {
        }

        public override bool Validate()
        {
            return _entry.Text.Length < ((CharConfigParam)_param).NElems;
        }
    }
}
