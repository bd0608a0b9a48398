/*
 * Models one port's repeating waveform of up to two pulses inside a period, with every time in
 * microseconds snapped to 0.02 µs steps, and draws it with Cairo. Each Set stores a rounded value,
 * then CalcStartEndTimes turns offsets and on-times into edge positions modulo the period.
 * Validate then decides from those positions and the type whether each pulse counts. A
 * per-parameter changed flag is raised on write and cleared when read through the Get overload
 * with an out flag, so each change is reported once. Draw works only from the cached positions and
 * validity.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Cairo;
using System.Xml.Serialization;
using System.IO;


namespace LanviVel.PWM
{
    public class Pulse
    {
        public enum Param
        {
            StartOffset = 0,
            Offset1,
            OnTime1,
            Offset2,
            OnTime2,
            Period,
        };

        public enum Type
        {
            Disabled = 0,
            Single,
            Double,
        };

        public class PulseArgsException : Exception
        {
            public PulseArgsException() : base() {}
            public PulseArgsException(string message) : base(message) {}
        };


        private Type        _type;

        /// <summary>
        /// The clock step in microseconds; round_to_clocks snaps every stored time to a whole
        /// multiple of it.
        /// </summary>
        private const double _adapter_clock_interval_us = 0.02;

        /// <summary>
        /// Longest period, 80 s: the 80000000 us limit of the offset and duration rows, which a
        /// 32 bit count of adapter clocks (85.9 s) still holds.
        /// </summary>
        public const double MAX_PERIOD_MS = 80000.0;

        /// <summary>
        /// Shortest period, 1 us (1 MHz): the pulse view's end time starts at 1 us, so a period
        /// below 0.5 us would give that spin an empty range.
        /// </summary>
        public const double MIN_PERIOD_US = 1.0;

        private double _startoffset_us;
        /// <summary>
        /// These flags are raised by Set only when the rounded value differs from the stored one,
        /// and each is cleared by Get(param, out changed).
        /// </summary>
        private bool _startoffset_changed;
        private double _offset1_us;
        private bool _offset1_changed;
        private double _on_time1_us;
        private bool _on_time1_changed;
        private double _offset2_us;
        private bool _offset2_changed;
        private double _on_time2_us;
        private bool _on_time2_changed;
        private int _port_id;
        private double _period_us;
        private bool _period_changed;

        /// <summary>
        /// These are edge positions within one period, measured from the period start. An end below
        /// its start means that pulse wraps past the period boundary.
        /// </summary>
        double _start1_us;
        double _end1_us;
        double _start2_us;
        double _end2_us;

        /// <summary>
        /// Only Validate writes these flags; Draw, the finish-time properties and Valid read them.
        /// </summary>
        bool _pulse1_valid;
        bool _pulse2_valid;

        public double finish_time_us
        {
            get
            {
                // Gives 0 when neither pulse is valid, since each part returns 0 for an invalid
                // pulse.
                return Math.Max(pulse1_finish_time_us, pulse2_finish_time_us);
            }
        }

        public double pulse1_finish_time_us
        {
            get
            {
                double ret = 0;
                if (_pulse1_valid)
                {
                    // A wrapping pulse is reported as finishing at the period end. For example,
                    // with period 100 and edges 80 and 20 the result is 100, while edges 30 and 60
                    // give 60.
                    ret = _start1_us < _end1_us ? _end1_us : _period_us;
                }
                return ret;
            }
        }

        public double pulse2_finish_time_us
        {
            get
            {
                double ret = 0;
                if (_pulse2_valid)
                {
                    ret = _start2_us < _end2_us ? _end2_us : _period_us;
                }
                return ret;
            }
        }

        private Pulse()
        {
        }

        /// <summary>
        /// Creates a disabled pulse with a zero period. Edge positions keep their default of zero
        /// and both pulses are invalid.
        /// </summary>
        public Pulse(int port_id)
        {
            _type = Type.Disabled;
            _startoffset_us = 0;
            _offset1_us = 0;
            _on_time1_us = 0;
            _offset2_us = 0;
            _on_time2_us = 0;
            _period_us = 0;
            _port_id = port_id;

            _pulse1_valid = false;
            _pulse2_valid = false;
        }

        /// <summary>
        /// The period is stored as given without round_to_clocks, unlike the other times, and the
        /// start offset is 0. Any type other than Single throws PulseArgsException.
        /// </summary>
        public Pulse(int port_id, Pulse.Type type, double offset1_us, double on_time1_us, double period_us)
        {
            if (type != Type.Single)
            {
                throw new PulseArgsException("Incorrect pulse type used in constructor (expecting single!)");
            }
            _type = type;
            _startoffset_us = 0;
            _offset1_us = round_to_clocks(offset1_us);
            _on_time1_us = round_to_clocks(on_time1_us);
            _offset2_us = 0;
            _on_time2_us = 0;
            _period_us = period_us;
            _port_id = port_id;
            
            CalcStartEndTimes();
            Validate();
        }

        /// <summary>
        /// This works like the single-pulse constructor but for Double, and its second offset is
        /// measured from the end of pulse 1 (see CalcStartEndTimes).
        /// </summary>
        public Pulse(int port_id, Pulse.Type type, double offset1_us, double on_time1_us, double offset2_us, double on_time2_us, double period_us)
        {
            if (type != Type.Double)
            {
                throw new PulseArgsException("Incorrect pulse type used in constructor (expecting double!)");
            }
            _type = type;
            _startoffset_us = 0;
            _offset1_us = round_to_clocks(offset1_us);
            _on_time1_us = round_to_clocks(on_time1_us);
            _offset2_us = round_to_clocks(offset2_us);
            _on_time2_us = round_to_clocks(on_time2_us);
            _period_us = period_us;
            _port_id = port_id;
            
            CalcStartEndTimes();
            Validate();
        }

        public bool Valid()
        {
            return _pulse1_valid || _pulse2_valid;
        }

        public bool Pulse1Valid()
        {
            return _pulse1_valid;
        }

        public bool Pulse2Valid()
        {
            return _pulse2_valid;

        }

        public Type GetPulseType()
        {
            return _type;
        }

        /// <summary>
        /// Only Validate runs here, because edge positions do not depend on the type.
        /// </summary>
        public void SetPulseType(Type type)
        {
            _type = type;
            Validate();
        }

        public int PortID()
        {
            return _port_id;
        }

        /// <summary>
        /// Returns a snapshot of the stored values and leaves every changed flag untouched.
        /// </summary>
        public PulseData GetPulseParams()
        {
            return new PulseData()
            {
                StartOffset_us = _startoffset_us,
                Offset1_us = _offset1_us,
                OnTime1_us = _on_time1_us,
                Offset2_us = _offset2_us,
                OnTime2_us = _on_time2_us,
                Period_us = _period_us,
                Type = _type
            };
        }

        public void SetPulseParams(PulseData pd)
        {
            // The type is stored directly, and each Set recomputes positions and validity. The
            // final call therefore sees every new value, with the new period in place first. Each
            // differing value raises its changed flag.
            _type = pd.Type;
            Set(Param.Period, pd.Period_us);
            Set(Param.StartOffset, pd.StartOffset_us);
            Set(Param.Offset1, pd.Offset1_us);
            Set(Param.OnTime1, pd.OnTime1_us);
            Set(Param.Offset2, pd.Offset2_us);
            Set(Param.OnTime2, pd.OnTime2_us);
        }

        public bool FromFile(string filename)
        {
            // The file is expected to hold an XML array of six doubles: start offset, offset 1,
            // on-time 1, offset 2, on-time 2 and period. Any other length returns false with
            // nothing changed. Any exception, such as a missing file or bad XML, is logged and
            // gives false. The type is not touched.
            double[] dWidths;
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(double[]));
            try
            {
                using (TextReader reader = new StreamReader(filename))
                {
                    dWidths = (double[])xmlSerializer.Deserialize(reader); reader.Close();
                    if (dWidths.Length == 6)
                    {
                        Set(Param.StartOffset, dWidths[0]);
                        Set(Param.Offset1, dWidths[1]);
                        Set(Param.OnTime1, dWidths[2]);
                        Set(Param.Offset2, dWidths[3]);
                        Set(Param.OnTime2, dWidths[4]);
                        Set(Param.Period, dWidths[5]);
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in FromFile: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Example: with period 100, start offset 10, offset 1 of 20 and on-time 1 of 30, pulse 1
        /// runs from 30 to 60. Offset 2 of 50 and on-time 2 of 30 then give (60+50)%100 = 10 to
        /// 140%100 = 40. Pulse 2 is placed after the end of pulse 1, not after the start offset.
        /// </summary>
        private void CalcStartEndTimes()
        {
            // test zero condition
            if (_on_time1_us == 0) {
                _start1_us = 0;
                _end1_us = 0;
            } else if (_on_time1_us >= _period_us) {
                _start1_us = 0;
                _end1_us = _period_us;
            } else {
                // A start of 90 with an on-time of 30 in period 100 gives an end of 20, which is
                // below the start, so the pulse wraps.
                _start1_us = (_startoffset_us + _offset1_us) % _period_us;
                _end1_us = (_startoffset_us + _offset1_us + _on_time1_us) % _period_us;
            }

            if (_on_time2_us == 0) {
                _start2_us = 0;
                _end2_us = 0;
            } else if (_on_time2_us >= _period_us) {
                _start2_us = 0;
                _end2_us = _period_us;
            } else {
                _start2_us = (_end1_us + _offset2_us) % _period_us;
                _end2_us = (_end1_us + _offset2_us + _on_time2_us) % _period_us;
            }
        }

        public double Set(Param param, double value)
        {
            // Example: 1.234 becomes 0.02 × (long)((1.234 + 0.01) / 0.02) = 0.02 × 62 = 1.24. The
            // rounded value is returned so that callers can show what was stored. Positions and
            // validity are recomputed even when nothing changed.
            double value_to_set = round_to_clocks(value);
            switch(param)
            {
                case Param.StartOffset:
                    if(_startoffset_us != value_to_set)
                    {
                        _startoffset_us = value_to_set;
                        _startoffset_changed = true;
                    }
                    break;
                case Param.Offset1:
                    if(_offset1_us != value_to_set)
                    {
                        _offset1_us = value_to_set;
                        _offset1_changed = true;
                    }
                    break;
                case Param.OnTime1:
                    if(_on_time1_us != value_to_set)
                    {
                        _on_time1_us = value_to_set;
                        _on_time1_changed = true;
                    }
                    break;
                case Param.Offset2:
                    if(_offset2_us != value_to_set)
                    {
                        _offset2_us = value_to_set;
                        _offset2_changed = true;
                    }
                    break;
                case Param.OnTime2:
                    if(_on_time2_us != value_to_set)
                    {
                        _on_time2_us = value_to_set;
                        _on_time2_changed = true;
                    }
                    break;
                case Param.Period:
                    if(_period_us != value_to_set)
                    {
                        _period_us = value_to_set;
                        _period_changed = true;
                    }
                    break;
            }
            CalcStartEndTimes();
            Validate();
            return value_to_set;
        }

        public double Get(Param param)
        {
            switch (param)
            {
                case Param.StartOffset:
                    return _startoffset_us;
                case Param.Offset1:
                    return _offset1_us;
                case Param.OnTime1:
                    return _on_time1_us;
                case Param.Offset2:
                    return _offset2_us;
                case Param.OnTime2:
                    return _on_time2_us;
                case Param.Period:
                    return _period_us;
                default:
                    return 0;
             }
        }

        public double Get(Param param, out bool changed)
        {
            // Reading clears that parameter's flag, so a second read reports false until a later
            // Set stores a different value.
            switch (param)
            {
                case Param.StartOffset:
                    changed = _startoffset_changed;
                    _startoffset_changed = false;
                    return _startoffset_us;
                case Param.Offset1:
                    changed = _offset1_changed;
                    _offset1_changed = false;
                    return _offset1_us;
                case Param.OnTime1:
                    changed = _on_time1_changed;
                    _on_time1_changed = false;
                    return _on_time1_us;
                case Param.Offset2:
                    changed = _offset2_changed;
                    _offset2_changed = false;
                    return _offset2_us;
                case Param.OnTime2:
                    changed = _on_time2_changed;
                    _on_time2_changed = false;
                    return _on_time2_us;
                case Param.Period:
                    changed = _period_changed;
                    _period_changed = false;
                    return _period_us;
                default:
                    changed = false;
                    return 0;
             }
        }

        /// <summary>
        /// Divides by 1e6 to turn microseconds into seconds, and clears the flag as Get does.
        /// </summary>
        public double Get_S(Param param, out bool changed)
        {
            return Get(param,out changed) / 1e6;
        }

        /// <summary>
        /// Draw the pulse on the drawing area
        /// </summary>
        public void Draw(DrawingArea area, double start_time_us, double end_time_us)
        {
            // The method creates its own Cairo context on the area's window and disposes it at the
            // end. It draws the grid first, then the waveform, then the period markers on top.
            Context cr = Gdk.CairoHelper.Create(area.GdkWindow);
            cr.Antialias = Antialias.Subpixel;
            cr.LineCap = LineCap.Round;

            bool high_start = false; // does the first edge START with a rising edge?
            List<double> edges;

            edges = new List<double>();

            int w = area.Allocation.Width;
            int h = area.Allocation.Height;

            if (_pulse1_valid)
            {
                edges.Add( _start1_us );
                edges.Add( _end1_us );
                // When a pulse wraps (start above end), the signal is already high at the period
                // start. For example, edges at 90 and 20 give high_start true.
                high_start = _start1_us > _end1_us;
            }

            if (_pulse2_valid)
            {
                edges.Add( _start2_us );
                edges.Add( _end2_us );
                high_start = high_start || _start2_us > _end2_us;
            }

            // Sorting merges both pulses' edges into time order, and DrawPulse flips the level at
            // each edge starting from high_start.
            edges.Sort();
            
            DrawGrid(cr, w, h, start_time_us, end_time_us);
            
            cr.LineWidth = 3;
            cr.SetSourceRGB(49.0/255.0, 141.0/255.0, 222.0/255.0);
            
            // (GDK STYLE) origin is at upper-left!
            int upper_y = (int)(h / 25.0 * 2.0);
            int lower_y = (int)(h / 25.0 * 22.0);
            DrawPulse(cr, edges, high_start, start_time_us, end_time_us, 0, w, upper_y, lower_y);

            cr.SetSourceRGB(1, 0, 0);
            cr.LineWidth = 1;
            if (_pulse1_valid || _pulse2_valid)
            {
                DrawPeriods(cr, start_time_us, end_time_us, 0, w, 0, h);
            }
            // since we have created the context, we have to free it
            ((IDisposable)cr).Dispose();

        }

        /// <summary>
        /// Marks each period end k × period at x = start_x + w × ((k × period − start) / (end −
        /// start)). For example, period 100 in a view from 0 to 250 at w = 500 gives lines at 200
        /// and 400, and the loop stops once x reaches 600. With a zero period x would never
        /// advance, hence the early return.
        /// </summary>
        private void DrawPeriods(Context cr, double start_time_us, double end_time_us, int start_x, int end_x, int upper_y, int lower_y)
        {
            int w;
            double[] dashpattern= {5.0};
            
            if(_period_us == 0)
                return;

            cr.SetDash(dashpattern, 0);

            // The loop starts at the first period end, so a view starting at time 0 gets its
            // left-edge marker here.
            if(start_time_us == 0)
            {
                cr.MoveTo(start_x, lower_y);
                cr.LineTo(start_x, upper_y);
                cr.Stroke();
            }
            w = end_x - start_x;

            // for lack of floating point modulo
            double d_us = end_time_us - start_time_us;
            long x = 0;
            int i = 0;
            while(x < end_x)
            {
                double time = (i + 1) * _period_us - start_time_us;
                x = (long)(start_x + w * (time/d_us));
                if(x <= end_x && x >= start_x)
                {
                    cr.MoveTo(x, lower_y);
                    cr.LineTo(x, upper_y);
                    cr.Stroke();
                }
                i++;
            }
        }

        private void DrawFlatLine(Context cr, int start_x, int end_x, int y)
        {
            cr.MoveTo(start_x, y);
            cr.LineTo(end_x, y);
            cr.Stroke();
        }

        private void DrawPulse(Context cr, List<double> edges, bool high, double start_time_us, double end_time_us, int start_x, int end_x, int upper_y, int lower_y)
        {
            // With no valid pulse the trace is a flat low line. When the first two sorted edges
            // are 0 and the period, as from an on-time at or above the period, it is a flat high
            // line.
            if(!_pulse1_valid && !_pulse2_valid)
            {
                DrawFlatLine(cr, start_x, end_x, lower_y);
                return;
            }

            if(edges[0] == 0 && edges[1] == _period_us)
            {
                DrawFlatLine(cr, start_x, end_x, upper_y);
                return;
            }

            int w = end_x - start_x;
            double d_us = end_time_us - start_time_us;
            bool incomplete;
            long finish_x = 0;
            int edge_x = start_x;
            int i = 0;
            // Each pass draws one period i. It maps that period's visible start and end to pixels,
            // moves to the current level, then walks the sorted edges shifted by i × period.
            while (finish_x < end_x) {
                incomplete = false;
                edge_x = start_x;
                double finish = (i + 1) * _period_us - start_time_us;
                double start = Math.Max(0, i * _period_us - start_time_us);

                int start_x2 = (int)(start_x + w * (start / d_us));
                finish_x = (long)(start_x + w * (finish / d_us));

                cr.MoveTo(start_x2, high ? upper_y : lower_y);
                foreach (double edge in edges) {
                    // In the first period, a waveform that starts high has its first edge skipped
                    // and its trace started low. The high part carried over from a previous period
                    // is therefore not drawn there.
                    if (edge == edges[0]) {
                        if (i == 0 && high) {
                            cr.MoveTo(start_x2, lower_y);
                            high = false;
                            continue;
                        }
                    }
                        
                    // Edges before the view start only move the pen, marking the period as
                    // incomplete.
                    if ((edge + i * _period_us) >= start_time_us) {
                        edge_x = (int)(start_x + w * ((i * _period_us + edge - start_time_us) / d_us));
                        cr.LineTo(Math.Min(edge_x, end_x), high ? upper_y : lower_y);
                        // Drawing stops at the first edge beyond the right border, after a line
                        // has been clipped to it.
                        if (edge_x > end_x)
                            break;

                        cr.LineTo(Math.Min(edge_x, end_x), !high ? upper_y : lower_y);
                        incomplete = false;
                    } else {
                        cr.MoveTo(edge_x, !high ? upper_y : lower_y);
                        incomplete = true;
                    }
                    high = !high;
                } // foreach

                // After the last edge the line runs to the period end at the current level,
                // clipped to end_x. An incomplete period gets a plain segment from the left border
                // instead.
                if (!incomplete) {
                   if (edge_x <= end_x)
                       cr.LineTo(Math.Min(end_x, finish_x), high ? upper_y : lower_y);
                } else {
                    if (finish_x > start_x) {
                        cr.MoveTo(start_x, high ? upper_y : lower_y);
                        cr.LineTo(finish_x, high ? upper_y : lower_y);
                    }
                }
                i++;
            } // while

            // The whole path built across all periods is stroked once.
            cr.Stroke();
        }

        private void DrawGrid(Context cr, int width, int height, double start_time_us, double end_time_us)
        {
            double minor_unit, major_unit;
            double x = 0;
            double y = 0;

            // draw lines for every grid point
            cr.SetSourceRGB(0.5, 0.5, 0.5);

            double d_time_us = end_time_us - start_time_us;
            // A span of zero or less is replaced by 1000 µs, which keeps Log10 defined.
            if (d_time_us <= 0)
                d_time_us = 1000.0f;

            // The major unit is the largest power of ten not above the span. A span of 250 gives a
            // major unit of 100, a minor unit of 10, and minor_px = w / 25.
            major_unit = Math.Pow(10.0, Math.Floor(Math.Log10(d_time_us)));
            minor_unit = major_unit / 10.0;
            double minor_px = ( major_unit / d_time_us * width) / 10.0;


            double major_offset = start_time_us  % major_unit;
            double minor_offset = major_offset % minor_unit;
            // For a start time of 35 and a major unit of 100: major_offset is 35, minor_offset is
            // 5 and the count is 10 − 3 = 7. x starts 5 µs left of the border, so minor lines fall
            // at 40 through 90 and x lands on the major line at 100.
            int partial_square_count = 10 - ((int)(major_offset / minor_unit));
            x = -1.0 * (minor_offset / d_time_us) * width;

            cr.LineWidth = 0.1;
            
            for(int i = 0; i < partial_square_count; i++)
            {
                if(x > 0)
                {
                    cr.MoveTo(x, 0);
                    cr.LineTo(x, height);
                    cr.Stroke();
                }
                x += minor_px;
            }

            while(x < width)
            {
                cr.LineWidth = 0.5;
                cr.MoveTo(x, 0);
                cr.LineTo(x, height);
                cr.Stroke();

                cr.LineWidth = 0.1;
                for(int i = 0; i < 9; i++)
                {
                    x += minor_px;
                    cr.MoveTo(x, 0);
                    cr.LineTo(x, height);
                    cr.Stroke();

                }
                x += minor_px;
            }


            // The height is split into 25 rows. Counting from the bottom, the lines run 2 thin, 1
            // thick, then four groups of 4 thin and 1 thick, then 2 thin. The thick lines at 3/25
            // and 23/25 from the bottom match the low and high levels used by Draw.
            double voltage_px = ((height / 5.0)/ 5.0);
            y = height;
            for(int i = 0; i < 2; i++)
            {
                y -= voltage_px;
                cr.LineWidth = 0.1;
                cr.MoveTo(0, y);
                cr.LineTo(width, y);
                cr.Stroke();
            }
            y -= voltage_px;

            cr.LineWidth = 0.5;
            cr.MoveTo(0, y);
            cr.LineTo(width, y);
            cr.Stroke();

            for(int i = 0; i < 4; i++)
            {
                for(int j = 0; j < 4; j++)
                {
                    y -= voltage_px;
                    cr.LineWidth = 0.1;
                    cr.MoveTo(0, y);
                    cr.LineTo(width, y);
                    cr.Stroke();
                }
                y -= voltage_px;
                cr.LineWidth = 0.5;
                cr.MoveTo(0, y);
                cr.LineTo(width, y);
                cr.Stroke();
            }

            for(int i = 0; i < 2; i++)
            {
                y -= voltage_px;
                cr.LineWidth = 0.1;
                cr.MoveTo(0, y);
                cr.LineTo(width, y);
                cr.Stroke();
            }

        }

        /// <summary>
        /// check the input values
        /// </summary>
        private void Validate()
        {
            // Positions must already come from CalcStartEndTimes. A zero period or a disabled type
            // leaves both pulses invalid, and pulse 1 needs a positive on-time. In a double pulse
            // where pulse 1 is invalid, pulse 2 needs only a positive on-time.
            _pulse1_valid = false;
            _pulse2_valid = false;

            if(_period_us == 0 || _type == Type.Disabled)
            {
                return;
            }

            if(_on_time1_us > 0)
            {
                _pulse1_valid = true;
            }

            if(_type == Type.Single)
            {
                return;
            }

            if(!_pulse1_valid)
            {
                _pulse2_valid = _on_time2_us > 0;
                return;
            }

            // Otherwise pulse 2 must not overlap pulse 1. In period 100 with pulse 1 from 30 to
            // 60, a pulse 2 from 10 to 40 fails, because 40 is not below 30 and 10 is not above
            // 60. A pulse 2 from 70 to 90 passes.
            if(_on_time2_us > 0)
            {
                if(_end1_us < _start1_us)
                {
                    // When pulse 1 wraps, pulse 2 must fit wholly in the gap between end 1 and
                    // start 1 without wrapping itself.
                    _pulse2_valid = (_end2_us > _start2_us && _end2_us < _start1_us && _start2_us > _end1_us);
                }
                else if(_end2_us > _start2_us)
                {
                    _pulse2_valid = (_end2_us < _start1_us || _start2_us > _end1_us);
                }
                else
                {
                    // This branch covers pulse 2 wrapping while pulse 1 does not: pulse 2 must
                    // start after end 1 and end before start 1.
                    _pulse2_valid = (_start2_us > _end1_us && _end2_us < _start1_us);
                } 
            }
        }

        public static double round_to_clocks(double v)
        {
            // Adding half a step and then truncating rounds to the nearest step for non-negative
            // input, so 1.229 gives 61 steps, which is 1.22. The (long) cast truncates toward
            // zero, so negative values round differently.
            return _adapter_clock_interval_us * ((long)((v + _adapter_clock_interval_us/2.0) / _adapter_clock_interval_us));
        }
    }
}
