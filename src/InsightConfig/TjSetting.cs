using System;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// One setting of the Tj board setup: widgets bound to a parameter of a config section. The
    /// widgets show the parameter's value, and every edit calls the change callback, which
    /// validates the whole window again. The parameter is only changed by SetValue.
    /// </summary>
    public abstract class TjSetting
    {
        protected ConfigParam _param;
        protected Action _changed;

        protected TjSetting(string param_name, Config config, Action changed)
        {
            _param = config.GetParam(param_name);
            _changed = changed;
        }

        /// <summary>
        /// True when the widgets hold a value the parameter takes.
        /// </summary>
        public abstract bool Validate();

        /// <summary>
        /// Copies the widgets' value into the parameter.
        /// </summary>
        public abstract bool SetValue();
    }
}
