/*
 * Edits a thermistor parameter as either NTC or PTC, chosen by a radio pair: the constructor fills
 * only the chosen type's entries from the parameter and greys the other set. Validate and SetValue
 * both ask the NTC button which entries matter, so text left in the greyed set is neither checked
 * nor written. Every toggle and every edit reports a change through the base's callback.
 */
using System;
using System.Globalization;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// A thermistor: NTC (beta, R25C) or PTC (Tref, Rref, A, B), chosen by the radio buttons. Only
    /// the entries of the chosen type can be edited, validated and stored.
    /// </summary>
    public class TrefTjSetting : TjSetting
    {
        RadioButton _ntc;
        Entry _beta, _r25c, _tref, _rref, _a, _b;

        public TrefTjSetting(string param_name, Config config,
                             RadioButton ntc, RadioButton ptc,
                             Entry beta, Entry r25c, Entry tref, Entry rref, Entry a, Entry b,
                             System.Action changed)
            : base(param_name, config, changed)
        {
            _ntc = ntc;
            _beta = beta;
            _r25c = r25c;
            _tref = tref;
            _rref = rref;
            _a = a;
            _b = b;

            // The parameter is cast to ThermConfigParam, and its type is read from the first
            // element of Value.
            var therm = (ThermConfigParam)_param;
            if (therm.Value[0].Type == ThermType.ThermNTC)
            {
                ntc.Active = true;
                _beta.Text = therm.BetaAsString;
                _r25c.Text = therm.R25CAsString;
            }
            else
            {
                ptc.Active = true;
                _tref.Text = therm.TRefAsString;
                _rref.Text = therm.RRefAsString;
                _a.Text = therm.AAsString;
                _b.Text = therm.BAsString;
            }
            SetSensitivity();

            // Both buttons of the group toggle, so one handler sees every change of type.
            _ntc.Toggled += (sender, e) => { SetSensitivity(); _changed(); };
            foreach (Entry entry in new Entry[] { beta, r25c, tref, rref, a, b })
                entry.Changed += (sender, e) => _changed();
        }

        void SetSensitivity()
        {
            _beta.Sensitive = _r25c.Sensitive = _ntc.Active;
            _tref.Sensitive = _rref.Sensitive = _a.Sensitive = _b.Sensitive = !_ntc.Active;
        }

        /// <summary>
        /// Integer style with the invariant culture: "3950" passes, while "3,950" and "3950.0"
        /// fail.
        /// </summary>
        static bool IsInt(Entry entry)
        {
            int value;
            return int.TryParse(entry.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Float style with the invariant culture takes a dot as decimal point and an exponent, so
        /// "1.2e-3" passes and "1,2" fails.
        /// </summary>
        static bool IsFloat(Entry entry)
        {
            float value;
            return float.TryParse(entry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public override bool Validate()
        {
            // NTC needs integer beta and R25C; PTC needs integer Tref and Rref, while A and B may
            // be fractional.
            if (_ntc.Active)
                return IsInt(_beta) && IsInt(_r25c);
            return IsInt(_tref) && IsInt(_rref) && IsFloat(_a) && IsFloat(_b);
        }

        public override bool SetValue()
        {
            var therm = (ThermConfigParam)_param;
            // The same button decides as in Validate, so only the checked set of texts is written.
            if (_ntc.Active)
                return therm.SetValueNTC(_beta.Text, _r25c.Text);
            return therm.SetValuePTC(_tref.Text, _rref.Text, _a.Text, _b.Text);
        }
    }
}
