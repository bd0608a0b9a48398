/*
 * Holds which long-term series are drawn and how. It has five shared flags, per-device flags for
 * the upper and lower positions, current and temperature ranges, an X span, a current mode and a
 * legend switch. Every flag setter raises a changed flag, and HasChanged is a read-and-clear test
 * that tells a poller whether any flag changed since its last read. Set copies another instance
 * into this one in place, including the Range objects, so references held elsewhere see the new
 * values. LongTermColours and LegendItem carry the colours and labels for the series.
 */
using System;

namespace LanviVel.IV
{
	[Serializable]
	public class LongTermOptions
	{
        bool _draw_tref1;
        bool _draw_tref2;
        bool _draw_tref3;
        bool _draw_irtherm1;
        bool _draw_irtherm2;
        /// <summary>
        /// Raised by every Draw* setter and by assigning HasChanged. Cleared by a true read of
        /// HasChanged or by assigning false.
        /// </summary>
        bool _changed;

        public bool DrawTref1
        {
            get { return _draw_tref1; }
            set { _draw_tref1 = value; HasChanged = true; }
        }
        public bool DrawTref2
        {
            get { return _draw_tref2; }
            set { _draw_tref2 = value; HasChanged = true; }
        }
        public bool DrawTref3
        {
            get { return _draw_tref3; }
            set { _draw_tref3 = value; HasChanged = true; }
        }
        public bool DrawIRTherm1
        {
            get { return _draw_irtherm1; }
            set { _draw_irtherm1 = value; HasChanged = true; }
        }
        public bool DrawIRTherm2
        {
            get { return _draw_irtherm2; }
            set { _draw_irtherm2 = value; HasChanged = true; }
        }
        public Range IRange
        {
            get;
            set;
        }
        
        public Range TRange
        {
            get;
            set;
        }

        public double XMs
        {
            get;
            set;
        }
        
        public IModeValues IMode
        {
            get;
            set;
        }

        public bool DrawLegend
        {
            get; 
            set;
        }
        
        public LongTermDeviceOptions Upper
        {
            get;
            set;
        }

        public LongTermDeviceOptions Lower
        {
            get;
            set;
        }

		/// <summary>
		/// Reading clears the flag and the device flags, all of which are read every time.
		/// </summary>
		public bool HasChanged
		{
			get
			{
				if (_changed | Upper.HasChanged | Lower.HasChanged)
                {
					_changed = false;
					return true;
				}
				return false;
			}
			set
			{
				_changed = value;
			}
		}

		/// <summary>
		/// The Draw* assignments raise the changed flag, so a new instance reports true on its
		/// first HasChanged read. By default only Tref1 is enabled among the shared series.
		/// Together with each device's defaults, NumActiveOptions returns 1 + 3 + 3 = 7.
		/// </summary>
		public LongTermOptions()
        {
            Upper = new LongTermDeviceOptions();
            Lower = new LongTermDeviceOptions();
            DrawTref1 = true;
            DrawTref2 = false;
            DrawTref3 = false;
            DrawIRTherm1 = false;
            DrawIRTherm2 = false;
            IRange = new Range(-1000, 1000);
            TRange = new Range(20, 80);
            XMs = 60000;
            IMode = IModeValues.RMS;
            DrawLegend = true;
		}

        /// <summary>
        /// Upper and Lower are stored by reference and must be non-null, since the HasChanged
        /// getter reads both.
        /// </summary>
        public LongTermOptions(LongTermDeviceOptions upper, LongTermDeviceOptions lower,
                                bool draw_tref1, bool draw_tref2, bool draw_tref3, bool draw_irtherm1, bool draw_irtherm2,
                                Range i_range, Range t_range, double x_ms, IModeValues i_mode, bool draw_legend)
        {
            Upper = upper;
            Lower = lower;
            DrawTref1 = draw_tref1;
            DrawTref2 = draw_tref2;
            DrawTref3 = draw_tref3;
            DrawIRTherm1 = draw_irtherm1;

            DrawIRTherm2 = draw_irtherm2;
            IRange = i_range;
            TRange = t_range;
            XMs = x_ms;
            IMode = i_mode;
            DrawLegend = draw_legend;
        }

        /// <summary>
        /// Copies values rather than references, so objects holding this instance's Upper, Lower,
        /// IRange or TRange see the new values. Every flag assignment raises the changed flag, even
        /// when the value is unchanged.
        /// </summary>
        public void Set(LongTermOptions options)
        {
            Upper.Set(options.Upper);
            Lower.Set(options.Lower);
            DrawTref1 = options.DrawTref1;
            DrawTref2 = options.DrawTref2;
            DrawTref3 = options.DrawTref3;
            DrawIRTherm1 = options.DrawIRTherm1;

            DrawIRTherm2 = options.DrawIRTherm2;
            IRange.Set(options.IRange);
            TRange.Set(options.TRange);
            XMs = options.XMs;
            IMode = options.IMode;
            DrawLegend = options.DrawLegend;
        }

        /// <summary>
        /// Counts the enabled series across the shared flags and both devices, giving 0 to 15.
        /// </summary>
        public int NumActiveOptions()
        {
            int num = Upper.NumActiveOptions() + Lower.NumActiveOptions();

            if (DrawTref1) num++;
            if (DrawTref2) num++;
            if (DrawTref3) num++;
            if (DrawIRTherm1) num++;
            if (DrawIRTherm2) num++;

            return num;
        }
	}

    /// <summary>
    /// Per-device flags for the current series and four temperature series. Change tracking works
    /// the same way as in LongTermOptions: setters raise a flag that HasChanged reads and clears.
    /// </summary>
    public class LongTermDeviceOptions
    {
        bool _draw_i;
        bool _draw_tji_est;
        bool _draw_tji_act;
        bool _draw_tjd_est;
        bool _draw_tjd_act;
        bool _changed;

        public bool DrawI
        {
            get { return _draw_i; }
            set { _draw_i = value; HasChanged = true; }
        }
        public bool DrawTjiEst
        {
            get { return _draw_tji_est; }
            set { _draw_tji_est = value; HasChanged = true; }
        }
        public bool DrawTjiAct
        {
            get { return _draw_tji_act; }
            set { _draw_tji_act = value; HasChanged = true; }
        }
        public bool DrawTjdEst
        {
            get { return _draw_tjd_est; }
            set { _draw_tjd_est = value; HasChanged = true; }
        }
        public bool DrawTjdAct
        {
            get { return _draw_tjd_act; }
            set { _draw_tjd_act = value; HasChanged = true; }
        }
        public bool HasChanged
        {
            // Returns true at most once per change, because the first read after a setter clears
            // the flag.
            get
            {
                if (_changed)
                {
                    _changed = false;
                    return true;
                }
                return false;
            }
            set
            {
                _changed = value;
            }
        }

        /// <summary>
        /// _changed is cleared last, so the default instance starts unchanged. The other
        /// constructor does not clear it, so its instance reads as changed once.
        /// </summary>
        public LongTermDeviceOptions()
        {
            DrawI = true;
            DrawTjiEst = true;
            DrawTjiAct = false;
            DrawTjdEst = true;
            DrawTjdAct = false;
            _changed = false;
        }

        public LongTermDeviceOptions(bool draw_i, bool draw_tji_est, bool draw_tji_act, bool draw_tjd_est, bool draw_tjd_act)
        {
            DrawI = draw_i;
            DrawTjiEst = draw_tji_est;
            DrawTjiAct = draw_tji_act;
            DrawTjdEst = draw_tjd_est;
            DrawTjdAct = draw_tjd_act;
        }

        public void Set(LongTermDeviceOptions options)
        {
            DrawI = options.DrawI;
            DrawTjiEst = options.DrawTjiEst;
            DrawTjiAct = options.DrawTjiAct;
            DrawTjdEst = options.DrawTjdEst;
            DrawTjdAct = options.DrawTjdAct;
        }

        /// <summary>
        /// Returns 0 to 5; a default instance gives 3.
        /// </summary>
        public int NumActiveOptions()
        {
            int num = 0;

            if (DrawI) num++;
            if (DrawTjiEst) num++;
            if (DrawTjiAct) num++;
            if (DrawTjdEst) num++;
            if (DrawTjdAct) num++;

            return num;
        }
    }

    /// <summary>
    /// One colour per drawable series, mirroring the flags in LongTermOptions and
    /// LongTermDeviceOptions. All fields are fixed at construction.
    /// </summary>
    public class LongTermColours
    {
        public readonly LongTermDeviceColours Upper;
        public readonly LongTermDeviceColours Lower;
        public readonly Colour Tref1;
        public readonly Colour Tref2;
        public readonly Colour Tref3;
        public readonly Colour IRTherm1;
        public readonly Colour IRTherm2;
        public LongTermColours(LongTermDeviceColours upper, LongTermDeviceColours lower,
                                Colour tref1, Colour tref2, Colour tref3, Colour irtherm1, Colour irtherm2)
        {
            Upper = upper;
            Lower = lower;
            Tref1 = tref1;
            Tref2 = tref2;
            Tref3 = tref3;
            IRTherm1 = irtherm1;
            IRTherm2 = irtherm2;
        }
    }

    public class LongTermDeviceColours
    {
			public readonly Colour I;
			public readonly Colour TjiEst;
			public readonly Colour TjiAct;
			public readonly Colour TjdEst;
			public readonly Colour TjdAct;

			public LongTermDeviceColours(Colour i, Colour tji_est, Colour tji_act, Colour tjd_est, Colour tjd_act)
			{
				I = i;
				TjiEst = tji_est;
				TjiAct = tji_act;
				TjdAct = tjd_act;
				TjdEst = tjd_est;
			}
    }

    /// <summary>
    /// Text and colour for one legend entry.
    /// </summary>
    public class LegendItem
    {
        public readonly string Text;
        public readonly Colour Colour;
        public LegendItem(string text, Colour colour)
        {
            Text = text;
            Colour = colour;
        }
    }
}
