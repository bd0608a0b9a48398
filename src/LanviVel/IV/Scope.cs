/*
 * Renders a two-layer oscilloscope view of device samples into a GTK drawing area with Cairo.
 * While triggering is on, QueueData feeds each sample to edge detectors for the upper and lower
 * device, collects a capture once the selected device triggers, and hands a finished copy to Draw
 * under _sample_lock. Draw rebuilds the off-screen grid and trace surfaces on resize or first use
 * and renders any handed-off capture. Update then composites both surfaces onto the window with
 * status text, the time scale and the trigger marker, and writes a PNG if one was requested.
 * Nothing draws until Start is called, and Reset returns to that state.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Cairo;
using Gdk;
using Pango;

using Insight;

using Context = Cairo.Context;

namespace LanviVel.IV
{

    public class Scope
    {

        /// <summary>
        /// _area is always the embedded drawing area; while _popped_area is set, size, window
        /// target and output come from it instead, and _area only shows a placeholder through
        /// UpdateWhilstPopped.
        /// </summary>
        DrawingArea _area;
        DrawingArea _popped_area;

        Surface _fg_surface;    // where data will be drawn
        Surface _bg_surface;    // grid and axis are drawn here

        /// <summary>
        /// One detector per device position; QueueData feeds both on every sample so each keeps its
        /// own history, but only the one matching _options.Device starts a capture.
        /// </summary>
        TriggerDetect _lower_trigger;
        TriggerDetect _upper_trigger;

        readonly Colour _colour_i;
        readonly Colour _colour_vce;
        readonly Colour _colour_ti;
        readonly Colour _colour_td;

        /// <summary>
        /// Capture being built by QueueData after a trigger; it is only read and written by
        /// QueueData, Reset, AutoTrigger and SingleShot, none of which take _sample_lock.
        /// </summary>
        List<Sample> _pending_samples;
        /// <summary>
        /// Finished capture waiting for the next Draw; QueueData sets it to a copy under
        /// _sample_lock and DrawSamples sets it back to null under the same lock once drawn, null
        /// meaning nothing new to show.
        /// </summary>
        List<Sample> _samples_to_draw;

        /// <summary>
        /// Most recently drawn capture, replayed with clear_samples false whenever ranges, time
        /// scale, output emulation or window size change.
        /// </summary>
        List<Sample> _last_drawn_samples;

        object _sample_lock;

        double _axes_border;

        /// <summary>
        /// True from the trigger edge until the capture reaches its length; while triggering and
        /// true, the redraw requests in the setters leave the plot alone.
        /// </summary>
        bool _triggered;

        /// <summary>
        /// Size the surfaces were last created at; Draw compares it with the live allocation to
        /// detect a resize.
        /// </summary>
        Dimension _dimension;

        bool _started;
        bool _triggering;
        /// <summary>
        /// Restarted for each sample added to a capture; Update shows "Triggered" while the last
        /// restart was under 200 ms ago.
        /// </summary>
        Stopwatch _trig_sw;

        /// <summary>
        /// Restarted when the trigger changes; for one second after that DrawTrigger enlarges the
        /// marker and adds a dashed level line.
        /// </summary>
        Stopwatch _trig_adj_sw;

        /// <summary>
        /// Set by SingleShot; Update hides the trace layer while it is set, and Draw clears it
        /// together with _triggering after the capture is drawn.
        /// </summary>
        bool _single_shot;

        /// <summary>
        /// Path requested through ToPNG(string); null means no export is pending.
        /// </summary>
        string _topng_fn;


        /// <summary>
        /// Number of samples spanning the full plot width, split into ten divisions: a TimePerDivMs
        /// of 20 gives 200.
        /// </summary>
        double _x_ms;

        ScopeOptions _options;

        #region Properties

        public bool PoppedOut
        {
            get
            {
                return _popped_area != null;
            }
        }

        public double Width
        {
            get
            {
                if (PoppedOut)
                {
                    return _popped_area.Allocation.Width;
                }
                else
                {
                    return _area.Allocation.Width;
                }

            }
        }

        public double Height
        {
            get
            {
                if (PoppedOut)
                {
                    return _popped_area.Allocation.Height;
                }
                else
                {
                    return _area.Allocation.Height;
                }

            }
        }

        /// <summary>
        /// The plot leaves two axis columns of _axes_border on the left and one on the right: with
        /// a width of 800 and a border of 56 it is 800 - 168 = 632 wide, starting at x 112.
        /// </summary>
        public double PlotWidth
        {
            get
            {
                return Width - _axes_border * 3;
            }
        }

        /// <summary>
        /// Half a border above and half below the plot: a height of 456 gives 400, starting at y
        /// 28.
        /// </summary>
        public double PlotHeight
        {
            get
            {
                return Height - _axes_border * 1;
            }
        }

        public double PlotOriginY
        {
            get
            {
                return _axes_border / 2;
            }
        }

        public double PlotOriginX
        {
            get
            {
                return _axes_border * 2;
            }
        }

        #endregion

        public Scope(DrawingArea area, ScopeOptions options)
        {
            this._area = area;
            this._options = options;
    
            // Current and voltage each keep their own stored level; the detectors use the one for
            // the configured source.
            var level = _options.TrigSource == TriggerSource.I ? _options.ITrigLevel : _options.VceTrigLevel;

            _lower_trigger = new TriggerDetect(_options.TrigEdge, level);
            _upper_trigger = new TriggerDetect(_options.TrigEdge, level);

            // Components are given as 0–255 values divided down to the 0–1 scale Colour expects.
            _colour_i = new Colour(244.0 / 255, 209.0 / 255, 66.0 / 255);
            _colour_vce = new Colour(144.0 / 255, 223.0 / 255, 237.0 / 255);
            _colour_ti = new Colour(215.0 / 255, 106.0 / 255, 237.0 / 255);
            _colour_td = new Colour(84.0 / 255, 234.0 / 255, 121.0 / 255);

            // Covers ten divisions, the same relation SetXScaleMs keeps.
            _x_ms = options.TimePerDivMs * 10;

            _pending_samples = new List<Sample>();

            // Width of each axis column; every plot geometry property is derived from it.
            _axes_border = 40 + 16.0;

            _triggered = false;


            // Draw rebuilds the surfaces whenever this differs from the live size or no background
            // surface exists yet.
            _dimension = new Dimension((int)Width, (int)Height);

            _sample_lock = new object();

            _trig_sw = new Stopwatch();
            _trig_sw.Stop();

            _trig_adj_sw = new Stopwatch();
            // Started at construction, so the trigger marker also shows its adjustment animation
            // during the first second.
            _trig_adj_sw.Start();
        }

        public void Reset()
        {
            // Leaves the scope unstarted and disposes both surfaces below, so the next Draw after
            // Start recreates them at the current size. Triggering mode and the single-shot flag
            // are left as they are.
            _started = false;

            _pending_samples = new List<Sample>();
            _last_drawn_samples = null;
            _samples_to_draw = null;

            _triggered = false;
            _upper_trigger.Reset();
            _lower_trigger.Reset();

            if (PoppedOut)
            {
                // Dropping the popped area sends size and drawing back to the embedded area.
                PopIn();
            }

            if (_fg_surface != null)
            {
                _fg_surface.Dispose();
                _fg_surface = null;
            }

            if (_bg_surface != null)
            {
                _bg_surface.Dispose();
                _bg_surface = null;
            }
        }

        #region PopOut

        public void PopOut(DrawingArea area)
        {
            _popped_area = area;
        }

        public void PopIn()
        {
            _popped_area = null;
        }

        #endregion

        #region Change plot

        public void SetEmulateAnalogueOutputs(bool emulate_aout)
        {
            _options.EmulateAouts = emulate_aout;
            // The condition reduces to not triggering or not triggered, so the last capture is
            // only replayed when no new capture is being collected.
            if (_started && (!_triggering || (_triggering && !_triggered)) && _last_drawn_samples != null)
                DrawSamples(_last_drawn_samples, false);
        }

        public void SetDevice(DevicePos device)
        {
            // Changing the device abandons any capture in progress; the next edge seen by the
            // newly selected device's detector can start a fresh one.
            if (_options.Device != device)
            {
                _options.Device = device;
                _triggered = false;
            }
        }

        #region Changing ranges

        public void SetIRange(double min, double max)
        {
            // Requests where min is not below max are ignored. The background is redrawn first
            // because its axis labels come from the range, then the last capture is replayed
            // against the new scale.
            if (min < max)
            {
                _options.IRange.Set(min, max);

                if (_started)
                {
                    DrawBG();
                    if (!_triggering || (_triggering && !_triggered))
                        if (_last_drawn_samples != null)
                            DrawSamples(_last_drawn_samples, false);
                }
            }
        }

        public void SetVceRange(double min, double max)
        {
            if (min < max)
            {
                _options.VceRange.Set(min, max);

                if (_started)
                {
                    DrawBG();
                    if (!_triggering || (_triggering && !_triggered))
                        if (_last_drawn_samples != null)
                            DrawSamples(_last_drawn_samples, false);
                }
            }
        }

        /// <summary>
        /// One range scales both temperature traces and the right-hand axis.
        /// </summary>
        public void SetTRange(double min, double max)
        {
            if (min < max)
            {
                _options.TRange.Set(min, max);

                if (_started)
                {
                    DrawBG();
                    if (!_triggering || (_triggering && !_triggered))
                        if (_last_drawn_samples != null)
                            DrawSamples(_last_drawn_samples, false);
                }
            }
        }

        #endregion

        public void SetXScaleMs(double x_ms)
        {
            // Takes the full-width span, so 200 stores a TimePerDivMs of 20. The grid always has
            // ten divisions, so only the traces are redrawn and Update prints the new per-division
            // label.
            _x_ms = x_ms;
            _options.TimePerDivMs = x_ms / 10;

            if (_started && (!_triggering || (_triggering && !_triggered)) && _last_drawn_samples != null)
                DrawSamples(_last_drawn_samples, false);
        }

        public void SetXScalePerDivMs(double x_ms_per_div)
        {
            SetXScaleMs(x_ms_per_div * 10);
        }

        #region Trigger

        public void SetTrigger(TriggerSource source, double level, TriggerDetect.EdgeType edge_type)
        {
            // The level is stored under the chosen source only, so the other source keeps its own
            // level.
            _options.TrigSource = source;
            if (source == TriggerSource.I)
                _options.ITrigLevel = level;
            else
                _options.VceTrigLevel = level;
            _options.TrigEdge = edge_type;

            // Fresh detectors discard edge history gathered at the old level or edge type.
            _upper_trigger = new TriggerDetect(edge_type, level);
            _lower_trigger = new TriggerDetect(edge_type, level);

            // Restarting this stopwatch makes DrawTrigger animate the marker for the next second.
            _trig_adj_sw.Restart();
        }

        public void SetTSource(ScopeTempSource source)
        {
            _options.TSource = source;
        }

        #endregion



        #endregion

        public void Start()
        {
            _started = true;
        }


        #region Triggering

        public void AutoTrigger(bool enable)
        {
            // Disabling only stops QueueData from acting; a capture in progress and any finished
            // capture waiting for Draw stay as they are.
            _triggering = enable;


            if (enable)
            {
                // Enabling cancels single-shot mode and rearms both detectors, so the next capture
                // starts from a new edge.
                _single_shot = false;
                _pending_samples.Clear();
                _lower_trigger.Reset();
                _upper_trigger.Reset();
                _triggered = false;
            }
        }

        public void SingleShot()
        {
            // The same rearm as AutoTrigger(true), but Draw turns triggering off again once one
            // capture has been drawn.
            _single_shot = true;
            _triggering = true;
            _pending_samples.Clear();
            _lower_trigger.Reset();
            _upper_trigger.Reset();
            _triggered = false;


        }

        // The draw event will not necessarily be immediately after call to QueueData, so we need to
        // store the samples to be plotted. For data that will be displayed but not be added to
        // further samples, then _samples_to_draw is used and for triggered measurements where more
        // data will be added to it before being plotted, _pending_samples is used instead. 
        public void QueueData(Sample s)
        {
            // if we are not running we dont need to queue data..
            if (!_triggering)
            {
                return;
            }



            // The trigger source picks current or voltage from both device positions of the
            // sample.
            var upper_p = _options.TrigSource == TriggerSource.I ? s.Upper.I : s.Upper.V;
            var lower_p = _options.TrigSource == TriggerSource.I ? s.Lower.I : s.Lower.V;

            // Both detectors advance on every sample, keeping their state current whichever device
            // is selected later.
            var upper_trigd = _upper_trigger.NextValue(upper_p);
            var lower_trigd = _lower_trigger.NextValue(lower_p);

            // Check if we are ready to trigger
            var trigRdy = ((_options.Device == DevicePos.Lower) && lower_trigd) || ((_options.Device == DevicePos.Upper) && upper_trigd);


            // Collecting: each sample after the triggering one is appended until the capture holds
            // more than _x_ms samples.
            if (_triggered)
            {
                _trig_sw.Restart();
                _pending_samples.Add(s);

                // With _x_ms at 200 the capture holds 201 samples, the triggering one plus 200,
                // which DrawSamples spreads over 200 steps to end exactly at the right edge of the
                // plot.
                if (_pending_samples.Count > _x_ms)
                {
                    lock (_sample_lock)
                    {
                        // A copy is handed over so the next capture can reuse _pending_samples;
                        // the lock pairs with the read in DrawSamples.
                        _samples_to_draw = new List<Sample>(_pending_samples);
                    }

                    // Rearms: the next sample goes to the waiting branch and needs a new trigger
                    // edge.
                    _triggered = false;
                }
            }
            else
            {
                // Waiting: on an edge, the triggering sample becomes the first entry of a new
                // capture.
                _triggered = trigRdy;
                if (_triggered)
                {
                    _pending_samples.Clear();
                    _pending_samples.Add(s);
                }
            }

        }


        #endregion

        /// <summary>
        /// Erases the trace layer to fully transparent; the Source operator replaces pixels instead
        /// of blending, and a blended zero-alpha paint would leave them unchanged.
        /// </summary>
        public void Clear()
        {
            if (_fg_surface != null)
            {
                using (Context c = new Context(_fg_surface))
                {
                    c.SetSourceRGBA(0, 0, 0, 0);
                    c.Operator = Operator.Source;
                    c.Paint();
                }
            }
        }



        Surface CreateSurface(int width, int height)
        {
            // Creates an off-screen surface similar to the current window's target but with an
            // alpha channel, so the trace layer can be laid over the background.
            Context ctx = Gdk.CairoHelper.Create((Gdk.Drawable)(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow));
            Surface tmp_surf = ctx.GetTarget();
            ctx.Dispose();
            Surface surface = tmp_surf.CreateSimilar(Content.ColorAlpha, width, height);
            tmp_surf.Dispose();

            return surface;
        }

        #region Drawing

        /// <summary>
        /// Prepares the off-screen layers; Update is what puts them on screen.
        /// </summary>
        public void Draw()
        {

            if (!_started) { return; }

            var dim = new Dimension((int)Width, (int)Height);

            // Both surfaces are rebuilt together at the new size, the background is repainted and
            // the last capture is replayed, because the old surfaces no longer match the window.
            if (_dimension != dim || _bg_surface == null)
            {
                Console.WriteLine("Scope: dimension changed or new");

                if (_bg_surface != null)
                    _bg_surface.Dispose();

                _bg_surface = CreateSurface(dim.Width, dim.Height);

                if (_fg_surface != null)
                    _fg_surface.Dispose();

                _fg_surface = CreateSurface(dim.Width, dim.Height);

                Insight.Event.RaiseEvent(Insight.Event.Values.ScopePlot_RESIZED, "");

                DrawBG();

                _dimension = dim;

                // The scope doesn't know how to refresh itself (we can't be sure where
                // samples come from, so from here, we redraw if we have a sample to redraw

                if (_last_drawn_samples != null)
                    DrawSamples(_last_drawn_samples, false);
            }

            // Update the scope with samples to draw, it may also mean that we are ready to single
            // shot
            if (_samples_to_draw != null)
            {
                // Passing true records this capture as the last drawn and clears _samples_to_draw
                // if it still holds this capture.
                DrawSamples(_samples_to_draw, true);

                // Notify that we have completed a single shot run and are awaiting a trigger
                if (_single_shot)
                {
                    // Turning triggering off makes QueueData ignore further samples until
                    // AutoTrigger or SingleShot is called again.
                    _single_shot = false;
                    _triggering = false;
                    Insight.Event.RaiseEvent(Insight.Event.Values.ScopePlot_SINGLESHOT, "");
                }
            }
        }

        /// <summary>
        /// Clears the trace layer, extracts the four value series for the selected device under
        /// _sample_lock, then draws each series with its own colour and range.
        /// </summary>
        private void DrawSamples(List<Sample> samples, bool clear_samples)
        {
            Context c = new Context(_fg_surface);
            c.SetSourceRGBA(0, 0, 0, 0);
            c.Operator = Operator.Source;
            c.Paint();

            List<Point> dutPoints;

            List<double> i_values;
            List<double> v_values;

            List<double> ti_values;
            List<double> td_values;

            lock (_sample_lock)
            {
                // Current, voltage and temperatures are all taken from the selected device
                // position of each sample.
                dutPoints = samples.Select(s => _options.Device == DevicePos.Lower ? s.Lower : s.Upper).ToList();//thic clones the list

                i_values = dutPoints.Select(p => p.I).ToList();
                v_values = dutPoints.Select(p => p.V).ToList();

                // The temperature source picks the Act or the Est pair of temperature fields for
                // both temperature traces.
                if(_options.TSource == ScopeTempSource.Actual)
                {
                    ti_values = dutPoints.Select(p => p.TjiActDegC).ToList();
                    td_values = dutPoints.Select(p => p.TjdActDegC).ToList();
                }
                else
                {
                    ti_values = dutPoints.Select(p => p.TjiEstDegC).ToList();
                    td_values = dutPoints.Select(p => p.TjdEstDegC).ToList();
                }

                // Only Draw passes true, and there samples is the _samples_to_draw it read. A newer
                // capture queued since then stays for the next Draw. Redraws pass false and leave
                // both fields alone.
                if (clear_samples)
                {
                    // Keep a reference to the last drawn samples so they can be redrawn later
                    _last_drawn_samples = samples;
                    if (_samples_to_draw == samples)
                        _samples_to_draw = null;
                }
            }



            // The inner overload removes items from the list it receives, so each trace gets one
            // of the lists just built rather than anything shared with samples.
            DrawSamples(c, _colour_i, _options.IRange, i_values, _options.EmulateAouts);
            DrawSamples(c, _colour_vce, _options.VceRange, v_values, _options.EmulateAouts);
            DrawSamples(c, _colour_ti, _options.TRange, ti_values, _options.EmulateAouts);
            DrawSamples(c, _colour_td, _options.TRange, td_values, _options.EmulateAouts);


            c.Dispose();
        }

        /// <summary>
        /// Draws one series left to right, one step of PlotWidth / _x_ms per value; NaN entries are
        /// gaps, bridged by a thin dashed line unless analogue outputs are emulated.
        /// </summary>
        private void DrawSamples(Context c, Colour colour, Range range, List<double> values, bool emulate_aout)
        {

            c.Save();
            
            if (values.Count == 0) return;

            ColourSchemes.SetColour(c, colour, 0.8);

            c.LineWidth = 2.0;

            double x = PlotOriginX;

            double v;

            // Leading NaN entries are dropped along with the first real value, which becomes the
            // start point at the left edge however many NaNs preceded it.
            do
            {
                v = values[0];
                values.RemoveAt(0);
            } while (double.IsNaN(v) && values.Count > 0);
            
            // If nothing follows the start value there is no segment to draw, so a series needs at
            // least two entries to appear.
            if (values.Count == 0)
                return;

            
            // Position 1 in the range maps to the top of the plot and 0 to the bottom; points
            // mapped outside the box are still drawn, but Update shows the trace layer only inside
            // the plot rectangle.
            var y = PlotOriginY + (1 - range.GetPositionInRangeUnClipped(v)) * PlotHeight;


            c.MoveTo(x, y);

            // Keep track of whether we are in a "gap"
            var gap_happening = false;

            double[] sparse_dash = { 3, 3 };


            foreach (double v2 in values)
            {

                // With a plot 632 wide and an _x_ms of 200, each step is 3.16 pixels.
                x += PlotWidth / _x_ms;

                if (emulate_aout)  //hold the previous level to mimic the stepped signal we'd expect from an analogue output
                    c.LineTo(x, y);

                if (!double.IsNaN(v2))
                {
                    y = PlotOriginY + (1 - range.GetPositionInRangeUnClipped(v2)) * PlotHeight;

                    // Ending a gap: the dashed bridge from the last valid point is drawn to here,
                    // then the solid 2-pixel style is restored for the trace that follows.
                    if (gap_happening && !emulate_aout)
                    {
                        // if there was a gap with the last data, draw to the new point, draw that line, and move to the same poiint
                        c.LineTo(x, y);
                        c.Stroke();

                        c.LineWidth = 2.0;
                        c.SetDash(new double[0], 0);

                        c.MoveTo(x, y);
                    }
                    // if there wasn't a gap with the last data, simply draw to the point
                    else
                    {
                        c.LineTo(x, y);

                    }
                    gap_happening = false;
                }
                else
                {
                    // If here, then there was no data at this part of the plot
                    // so move X on, then if we wernt already in a gap,
                    // draw the plot trace thus far, and start a new trace
                    // A new trace is encapsulated in the creation of a moveto command
                    
                    if (!gap_happening && !emulate_aout)
                    {
                        // Starting a gap: the solid trace so far is stroked, the style switches to
                        // 1-pixel dashes, and the bridge starts back at the previous step, the
                        // last valid point.
                        c.Stroke();

                        c.LineWidth = 1.0;
                        c.SetDash(sparse_dash, 0.0);
                        c.MoveTo(x - PlotWidth / _x_ms, y);
                    }

                    // When emulating outputs no dash is used; the hold line above keeps the last
                    // level flat across NaN values.
                    gap_happening = true;
                }


            }
            // Strokes whatever remains, dashed if the series ends inside a gap.
            c.Stroke();





            c.Restore();
        }







        private void DrawBG()
        {
            // Nothing is drawn before Start or before Draw has created the background surface.
            if (!_started || _bg_surface == null)
            {
                return;
            }

            Context c = new Context(_bg_surface);

            // Opaque black fill; this layer is the base that Update paints first.
            c.SetSourceRGBA(0x00 / 255.0, 0x00 / 255.0, 0x00 / 255.0, 1);
            c.Paint();

            c.LineWidth = 2;
            c.SetSourceRGBA(0.7, 0.7, 0.7, 0.7);

            // Centre cross: a horizontal line at mid-height and a vertical line at mid-width.
            double x = PlotOriginX;
            double y = PlotOriginY + PlotHeight / 2;

            c.MoveTo(x, y);
            x += PlotWidth;
            c.LineTo(x, y);


            x -= PlotWidth / 2;
            c.MoveTo(x, PlotOriginY);
            c.LineTo(x, PlotOriginY + PlotHeight);

            c.Stroke();

            // Get the x for the right plot spine
            x = PlotOriginX + PlotWidth;

            c.SetSourceRGBA(0.7, 0.7, 0.7, 1);



            // A dash of length 1 and a gap that places a dot every fiftieth of the plot width;
            // with round caps each dash shows as a dot, every 12.64 pixels for a width of 632.
            double[] d = { 1, PlotWidth / 50 - 1 };

            // Horizontal lines
            for (y = PlotOriginY; y < (PlotOriginY + PlotHeight); y += PlotHeight / 10)
            {
                // Major horizontal lines every tenth of the height from the top; the bottom edge
                // is drawn by the frame further down.
                c.LineWidth = 1;
                c.Save();
                c.LineCap = LineCap.Round;
                c.SetDash(d, 0.0);
                c.MoveTo(_axes_border * 2, y);
                c.LineTo(x, y);
                c.Stroke();
                c.Restore();


                c.LineWidth = 1;
                c.LineCap = LineCap.Butt;
                // A 10-pixel tick where each major line crosses the centre vertical line.
                c.MoveTo(PlotOriginX + PlotWidth / 2 - 5, y);
                c.LineTo(PlotOriginX + PlotWidth / 2 + 5, y);
                c.Stroke();



                c.LineWidth = 1;
                // Up to four smaller ticks follow each major line along the centre line, a fifth
                // of a division apart, stopping at the plot bottom.
                double off = y + PlotHeight / 50;
                for (int k = 0; k < 4 && (off < (PlotOriginY + PlotHeight)); off += PlotHeight / 50, k++)
                {
                    // Small vertical midline spacers
                    c.MoveTo(PlotOriginX + PlotWidth / 2 - 10.0 / 3, off);
                    c.LineTo(PlotOriginX + PlotWidth / 2 + 10.0 / 3, off);
                    c.Stroke();
                }
            }











            // Vertical grid lines reuse the dash array with dot spacing derived from the height
            // instead.
            d[1] = PlotHeight / 50 - 1;
            // Vertical lines
            for (x = PlotOriginX; x < (PlotOriginX + PlotWidth); x += PlotWidth / 10)
            {

                c.LineWidth = 1;
                c.Save();
                c.LineCap = LineCap.Round;
                c.SetDash(d, 0.0);
                c.MoveTo(x, PlotOriginY);
                c.LineTo(x, PlotOriginY + PlotHeight);
                c.Stroke();
                c.Restore();


                c.LineWidth = 1;
                c.LineCap = LineCap.Butt;
                c.MoveTo(x, PlotOriginY + PlotHeight / 2 - 5);
                c.LineTo(x, PlotOriginY + PlotHeight / 2 + 5);
                c.Stroke();



                c.LineWidth = 1;
                double off = x + PlotWidth / 50;
                for (int k = 0; k < 4 && (off < (PlotOriginX + PlotWidth)); off += PlotWidth / 50, k++)
                {
                    // Small horizontal spacers
                    c.MoveTo(off, PlotOriginY + PlotHeight / 2 - 10.0 / 3);
                    c.LineTo(off, PlotOriginY + PlotHeight / 2 + 10.0 / 3);
                    c.Stroke();
                }
            }



            // Blue frame around the plot, followed by 5-pixel ticks every fiftieth of the width
            // and height along all four edges.
            c.Save();
            c.LineCap = LineCap.Square;
            c.LineWidth = 1;
            c.SetSourceRGBA(76.0 / 255, 133.0 / 255, 219.0 / 255, 1);
            c.MoveTo(PlotOriginX, PlotOriginY);
            c.LineTo(PlotOriginX + PlotWidth, PlotOriginY);
            c.LineTo(PlotOriginX + PlotWidth, PlotOriginY + PlotHeight);
            c.LineTo(PlotOriginX, PlotOriginY + PlotHeight);
            c.ClosePath();
            c.Stroke();

            for (x = PlotOriginX; x < (PlotOriginX + PlotWidth); x += PlotWidth / 50)
            {
                c.MoveTo(x, PlotOriginY);
                c.LineTo(x, PlotOriginY + 5);
                c.MoveTo(x, PlotOriginY + PlotHeight - 5);
                c.LineTo(x, PlotOriginY + PlotHeight);
                c.Stroke();
            }

            for (y = PlotOriginY; y < (PlotOriginY + PlotHeight); y += PlotHeight / 50)
            {
                c.MoveTo(PlotOriginX, y);
                c.LineTo(PlotOriginX + 5, y);
                c.MoveTo(PlotOriginX + PlotWidth - 5, y);
                c.LineTo(PlotOriginX + PlotWidth, y);
                c.Stroke();
            }
            c.Restore();

            // Current and voltage axes fill the two left columns at x 0 and _axes_border; the
            // temperature axis sits in the column right of the plot. Its title colours Tjd with
            // the _colour_td hex string while the axis uses _colour_ti, because one axis serves
            // both temperature traces.
            DrawYAxis(c, 0, false, _options.IRange, "I<sub>C(on)</sub>(Amps)", _colour_i, 0);
            DrawYAxis(c, _axes_border, false, _options.VceRange, "V<sub>CE(on)</sub>(Volts)", _colour_vce, 2);

            DrawYAxis(c, _axes_border * 2 + PlotWidth, true, _options.TRange, $"<span fgcolor=\"{_colour_td.AsString()}\">Tjd</span> T<sub>ji</sub>(°C)", _colour_ti, 0);

            c.Dispose();
        }

        /// <summary>
        /// Draws one vertical scale in the middle of its axis column: eleven ticks from range.Max
        /// at the top, stepping down a tenth of the extent each time, numeric labels rotated a
        /// quarter turn, and the axis title.
        /// </summary>
        private void DrawYAxis(Context c, double xoffset, bool rhs, Range range, string markup, Colour colour, int dec_places)
        {
            double size;
            double padding;
            double text_x = xoffset + _axes_border / 2;

            if (rhs)
            {
                // Right-hand axis: ticks point left towards the plot and the title sits 7 pixels
                // further out; the left-hand axes mirror this.
                size = -10;
                padding = text_x + 7;
            }
            else
            {
                size = 10;
                padding = text_x - 7;
            }

            ColourSchemes.SetColour(c, colour);

            c.LineWidth = 1;

            c.MoveTo(text_x, PlotOriginY);
            c.LineTo(text_x, PlotOriginY + PlotHeight);
            c.Stroke();

            double value = range.Max;

            for (double y = PlotOriginY; y <= (PlotOriginY + PlotHeight + PlotHeight / 20); /* To show the text at 0, extending the bounds by half a division */ y += PlotHeight / 10)
            {
                c.MoveTo(text_x, y);
                c.LineTo(text_x + size, y);

                c.Stroke();

                // N formatting with dec_places decimals also adds the current culture's group
                // separators; a range of 0 to 50 with 2 places labels 50.00, 45.00 and so on down
                // to 0.00.
                string txt = string.Format("{0:N" + dec_places.ToString() + "}", value);
                value -= range.Extent / 10;
                var label_x = rhs ? text_x + size - 2 - c.FontExtents.Ascent
                                : text_x + size + 10;
                // Half the text width shifts each rotated label along y so it centres on its tick.
                var label_y_offset = rhs ? -(c.TextExtents(txt).Width / 2)
                                        : (c.TextExtents(txt).Width / 2);
                PrintVertical(c, txt, label_x, y + label_y_offset, rhs);
            }

            PrintYAxisLabel(c, markup, (int)padding, (int)(PlotOriginY + PlotHeight / 2), rhs);
        }

        /// <summary>
        /// Lays out Pango markup, so sub and span tags render, and draws it rotated a quarter turn:
        /// reading upwards on the left and downwards on the right.
        /// </summary>
        private void PrintYAxisLabel(Context c, string markup, int x, int y, bool rhs)
        {
            // 1.5708 is π/2 radians; positive turns clockwise because Cairo's y axis points down.
            double rotation = rhs ? 1.5708 : -1.5708;

            c.Save();

            Pango.Layout layout = Pango.CairoHelper.CreateLayout(c);

            layout.SetMarkup(markup);

            Pango.Rectangle ink_extent, logical_extent;
            layout.GetPixelExtents(out ink_extent, out logical_extent);


            // Extents are measured before rotation; the start point moves sideways by the text
            // height and along y by half its width so the rotated title centres on y.
            var custom_x = rhs ? ink_extent.Height : -ink_extent.Height;
            var custom_y = rhs ? -(ink_extent.Width / 2) : ink_extent.Width / 2;

            c.MoveTo(x + custom_x, y + custom_y);
            c.Rotate(rotation);

            Cairo.FontFace fontface = c.GetContextFontFace();
            layout.FontDescription = Pango.FontDescription.FromString(fontface.ToString());

            fontface.Dispose();

            Pango.CairoHelper.ShowLayout(c, layout);
            layout.FontDescription.Dispose();
            layout.Dispose();

            c.Restore();
        }

        /// <summary>
        /// Draws plain text rotated about its start point; Save and Restore undo the rotation for
        /// later drawing.
        /// </summary>
        private void PrintVertical(Context c, string text, double x, double y, bool rhs)
        {
            double rotation = rhs ? 1.5708 : -1.5708;

            c.Save();
            c.MoveTo(x, y);
            c.Rotate(rotation);
            c.ShowText(text);
            c.Restore();
        }

        #endregion


        #region PNG Output

        /// <summary>
        /// Only records the path; the file is written at the end of the next Update, after the
        /// window has been painted. Before Start it requests nothing and returns false.
        /// </summary>
        public bool ToPNG(string fn)
        {
            if (_started)
            {
                _topng_fn = fn;
                return true;
            }

            return false;
        }

        private void ToPNG()
        {
            // Copies the window's current contents, as painted by Update, into an ARGB32 image of
            // the same size and writes it out.
            Context old_ctx = Gdk.CairoHelper.Create(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow);

            ImageSurface new_surf = new ImageSurface(Cairo.Format.Argb32, (int)Width, (int)Height);
            Context new_ctx = new Context(new_surf);
            new_ctx.Operator = Operator.Source;
            new_ctx.SetSource(old_ctx.GetTarget());

            new_ctx.Paint();
            new_ctx.GetTarget().WriteToPng(_topng_fn);

            // Clearing the path makes each request produce one file.
            _topng_fn = null;

            new_ctx.GetTarget().Dispose();
            new_ctx.Dispose();
            old_ctx.GetTarget().Dispose();
            old_ctx.Dispose();
        }

        #endregion

        #region Flush

        /// <summary>
        /// Puts the layers on screen: background, then the trace layer, then status text, time
        /// scale and trigger marker. It relies on Draw having created the surfaces; checking the
        /// foreground covers both because Draw creates them together.
        /// </summary>
        public void Update()
        {
            if (!_started) { return; }

            if (_fg_surface == null) { return; }


            Context c = Gdk.CairoHelper.Create(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow);

            c.SetSource(_bg_surface);
            c.Paint();


            // Show the overlay if were not in a single shot scan

            if (!_single_shot)
            {
                c.SetSource(_fg_surface);
                // Filling only the plot rectangle clips the trace layer to the plot area.
                Cairo.Rectangle r = new Cairo.Rectangle(PlotOriginX, PlotOriginY, PlotWidth, PlotHeight);
                c.Rectangle(r);
                c.Fill();
            }

            // Status text

            string status;

            if (_triggering)
            {
                // _trig_sw starts stopped, so "Waiting.." shows until the first capture begins.
                status = _trig_sw.IsRunning && _trig_sw.ElapsedMilliseconds < 200 ? "Triggered" : "Waiting..";
            }
            else
            {
                status = "Disabled";
            }

            c.SetFontSize(12);
            c.SetSourceRGBA(1, 1, 1, 1);
            // The status sits just above the plot, right-aligned 10 pixels in from its right edge.
            double y = PlotOriginY - 5 - c.FontExtents.Descent;
            double x = PlotOriginX + PlotWidth - c.TextExtents(status).Width - 10;
            c.MoveTo(x, y);
            c.ShowText(status);


            // x scale
            var xdiv = ((int)(_x_ms/10)).ToString() + "ms/div";
            y = PlotOriginY + PlotHeight + c.TextExtents(xdiv).Height + 5;
            x = PlotOriginX + PlotWidth - c.TextExtents(xdiv).Width - 10;
            c.MoveTo(x, y);
            c.ShowText(xdiv);


            // Draw the trigger marker

            DrawTrigger(c, _options.TrigSource == TriggerSource.Vce ? _colour_vce : _colour_i, _options.TrigSource == TriggerSource.Vce ? _options.VceRange : _options.IRange, 5);


            c.Dispose();

            // The PNG is taken only after everything above has been drawn to the window.
            if (_topng_fn != null)
            {
                ToPNG();
            }
        }

        /// <summary>
        /// While popped out, fills the embedded area white with a centred grey placeholder; the
        /// baseline sits half the font height below centre so the text is centred vertically.
        /// </summary>
        public void UpdateWhilstPopped()
        {
            if (PoppedOut)
            {
                Context c = Gdk.CairoHelper.Create(_area.GdkWindow);
                c.SetSourceRGB(1, 1, 1);
                c.Paint();

                string popout_txt = "Popped Out";
                c.SetFontSize(15);
                c.SetSourceRGB(0.4, 0.4, 0.4);
                TextExtents te = c.TextExtents(popout_txt);
                c.MoveTo((_area.Allocation.Width / 2) - (te.Width / 2), (_area.Allocation.Height / 2) + (c.FontExtents.Ascent + c.FontExtents.Descent) / 2);
                c.ShowText(popout_txt);

                c.Dispose();
            }
        }

        /// <summary>
        /// Marks the trigger level at the right edge of the plot with a short stub and a filled
        /// left-pointing triangle in the trigger source's colour.
        /// </summary>
        private void DrawTrigger(Context c, Colour colour, Range range, int size)
        {
            var level = _options.TrigSource == TriggerSource.I ? _options.ITrigLevel : _options.VceTrigLevel;

            // Levels outside the shown range draw no marker.
            if (!range.Contains(level))
            {
                return;
            }

            // Within a second of the last SetTrigger the marker is 2 pixels larger and a dashed
            // line crosses the plot at the level.
            var do_click_anim = _trig_adj_sw.Elapsed.TotalSeconds < 1;

            size += do_click_anim ? 2 : 0;

            ColourSchemes.SetColour(c, colour);

            double y = PlotOriginY + PlotHeight * (1 - range.GetPositionInRange(level));

            double x = PlotOriginX + PlotWidth;

            c.LineWidth = 1;

            c.MoveTo(x, y);
            c.LineTo(x - size, y);
            c.Stroke();

            // After Stroke there is no current point, so this first LineTo starts the triangle at
            // (x - size, y + size).
            c.LineTo(x - size, y + size);
            c.LineTo(x - size * 2, y);
            c.LineTo(x - size, y - size);
            c.LineTo(x - size, y);
            c.Fill();

            if (do_click_anim)
            {
                double[] d = { 3, 3 };
                c.LineWidth = 1.5;
                c.SetDash(d, 0);
                c.MoveTo(x, y);
                c.LineTo(PlotOriginX, y);
                c.Stroke();
            }
        }

        #endregion

    }
}
