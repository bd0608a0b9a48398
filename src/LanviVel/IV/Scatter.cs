/*
 * Draws four live scatter plots of current against voltage, for the upper and lower IGBT and
 * diode, into a GTK drawing area with Cairo. They appear either as a half-scale two-by-two
 * overview or as one device in detail with a zoom lens and a back button. Samples arrive through
 * QueueDataSample, which sends each half of a sample to the diode or IGBT display by the sign of
 * its current, along with a temperature chosen by Options.TempSource. On the GUI thread, Draw asks
 * each display for a fresh Items snapshot and rebuilds the static overlay on resize. UpdateArea
 * then paints those snapshots, the overlay, the lens and readouts onto the window. Nothing is
 * drawn or queued until Start creates the four displays, and Reset or PopIn require _started to
 * act.
 */
using Cairo;
using Gdk;
using Gtk;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rectangle = Cairo.Rectangle;

namespace LanviVel.IV
{
	/// <summary>
	/// Mouse events move it between the overview and the four detail states. The zoom fields hold
	/// the lens position, its sampled region and the drag and anchor state that persist between
	/// frames.
	/// </summary>
	public class Scatter
	{
		/// <summary>
		/// Overview shows all four plots. Each other value selects one device for the detail view
		/// and the matching Items snapshot in UpdateArea.
		/// </summary>
		enum UpdateStates
        {
            Overview,
            UpperIBGT,
            UpperDiode,
            LowerIGBT,
            LowerDiode
        }
        private DrawingArea _area;
        /// <summary>
        /// Non-null while popped out. Width, Height and every surface creation then use this area
        /// instead of _area.
        /// </summary>
        private DrawingArea _popped_area = null;

        /// <summary>
        /// The four per-device displays. They are null until Start, created and disposed as a set,
        /// so several methods test only _upper_igbt to decide whether all four exist.
        /// </summary>
        private ScatterDisplay _upper_igbt;
        private ScatterDisplay _upper_diode;
        private ScatterDisplay _lower_igbt;
        private ScatterDisplay _lower_diode;

        public bool PoppedOut { get { return _popped_area != null; } }
        public double Width { get { return PoppedOut ? _popped_area.Allocation.Width : _area.Allocation.Width; } }
        public double Height { get { return PoppedOut ? _popped_area.Allocation.Height : _area.Allocation.Height; } }
        /// <summary>
        /// Plot size is the window less the margins. With _axes_border 60, PlotOriginX is 50, so an
        /// 800 by 600 window gives a plot 748 wide and 600 - 60 - 35 = 505 high.
        /// </summary>
        public double PlotWidth { get { return Width - PlotOriginX - 2; } }
        public double PlotHeight { get { return Height - _axes_border - PlotOriginY; } }

        /// <summary>
        /// Follows _axes_border, which the constructor sets to 60, so the plot's left edge sits at
        /// x = 50.
        /// </summary>
        public double PlotOriginX { get { return _axes_border - 10; } }
        public double PlotOriginY { get { return 35; } }

        private bool _started;
        private bool _paused;
        /// <summary>
        /// Draw-time statistics: milliseconds summed over batches of 50 Draw calls and then
        /// averaged into _last_draw_ms.
        /// </summary>
        private long _last_draw_ms;
        private long _draw_accum;
        private int _draw_count;
        private Stopwatch _draw_sw;
        /// <summary>
        /// Display-time statistics: the same batching as for drawing, but counted in Stopwatch
        /// ticks around UpdateArea.
        /// </summary>
        private Stopwatch _disp_sw;
        private long _last_disp_ticks;
        private long _disp_accum;
        private int _disp_count;
        private bool _mouse_present;
        private int _mouse_x;
        private int _mouse_y;
        /// <summary>
        /// Latest snapshots returned by each display's Draw. UpdateArea and GetDeviceTemp read
        /// them, and they are null after Reset until the next Draw.
        /// </summary>
        private Items _ui;
        private Items _ud;
        private Items _li;
        private Items _ld;
        private UpdateStates _update_state;
        private bool _enable_zoom;
        private double _zoom_x;
        private double _zoom_y;
        /// <summary>
        /// Off-screen lens surface, rebuilt only when the window size recorded in _zoom_dimension
        /// changes.
        /// </summary>
        private Surface _zoom_surface;
        private Dimension _zoom_dimension;
        /// <summary>
        /// Lens frame on screen, 2 px larger than the lens on each side. It stays the default value
        /// until the lens is first drawn, and ZoomClick uses that to ignore clicks before then.
        /// </summary>
        private Rectangle _zoom_rectangle;
        private bool _zoom_drag_active;
        private int _zoom_drag_offset_x;
        private int _zoom_drag_offset_y;
        private double _zoom_source_x;
        private double _zoom_source_y;
        private bool _zoom_anchored;
        private bool _zoom_was_anchored;
        /// <summary>
        /// Pending PNG file name. Set by the public ToPNG and written and cleared at the end of the
        /// next UpdateArea.
        /// </summary>
        private string _topng_fn;
        private double _min_valid_i;
        private double _lt_alpha;
        private uint _lt_alpha_interval;
        private double _st_alpha;
        private uint _st_alpha_interval;
        private List<Colour> _colours;
        private double _axes_border;
        /// <summary>
        /// Plot size seen by the previous Draw. It is null before the first Draw, and comparing
        /// against it detects a resize.
        /// </summary>
        private Dimension _prev_dim;
        /// <summary>
        /// Transparent window-sized surface holding axes, titles and labels. It is rebuilt only
        /// when the view or size changes and is painted over the plots on each update.
        /// </summary>
        private Surface _overlay_surface;

        public ScatterOptions Options;
        private const double _overview_y_offset = 60;
        private const double _overview_x_offset = -30;

        /// <summary>
        /// Displays are not created here. Start builds them later from Options and the alpha values
        /// stored now, so the window need not have its final size yet.
        /// </summary>
        public Scatter(DrawingArea area, double min_valid_i, ScatterOptions options, ColourSchemes.ColourScheme scheme, double lt_alpha, uint lt_alpha_interval, double st_alpha, uint st_alpha_interval)
        {
            _area = area;
            _started = false;
            _draw_sw = new Stopwatch();
            _disp_sw = new Stopwatch();
            _update_state = UpdateStates.Overview;
            _zoom_dimension = new Dimension((int)Width, (int)Height);
            _min_valid_i = min_valid_i;
            _lt_alpha = lt_alpha;
            _lt_alpha_interval = lt_alpha_interval;
            _st_alpha = st_alpha;
            _st_alpha_interval = st_alpha_interval;
            _colours = ColourSchemes.GenColours(scheme);
            _axes_border = _overview_y_offset;
            _zoom_anchored = false;
            Options = options;
        }

        /// <summary>
        /// Returns to the not-started state and releases the displays. Does nothing unless started.
        /// </summary>
        public void Reset()
        {
            if (_started)
            {
                _paused = false;

                // PopIn must run before _started is cleared, because it does nothing once _started
                // is false. Both this view and the displays are then pointed back at _area.
                if (PoppedOut) PopIn();
                _started = false;

                _upper_igbt.Dispose();
                _upper_igbt = null;

                _upper_diode.Dispose();
                _upper_diode = null;

                _lower_igbt.Dispose();
                _lower_igbt = null;

                _lower_diode.Dispose();
                _lower_diode = null;

                _last_draw_ms = 0;
                _draw_accum = 0;
                _draw_count = 0;
                _draw_sw.Reset();
                _disp_sw.Reset();
                _last_disp_ticks = 0;
                _disp_accum = 0;
                _disp_count = 0;
                _ui = null;
                _ud = null;
                _li = null;
                _ld = null;
                _topng_fn = null;
            }
        }

        /// <summary>
        /// Besides recording the new area, it forwards it to every display so their later surfaces
        /// are created for the pop-out window. Ignored before Start.
        /// </summary>
        public void PopOut(DrawingArea area)
        {
            if (_started)
            {
                _popped_area = area;
                _upper_igbt.PopOut(area);
                _upper_diode.PopOut(area);
                _lower_igbt.PopOut(area);
                _lower_diode.PopOut(area);
            }
        }

        public void PopIn()
        {
            if (_started)
            {
                _popped_area = null;
                _upper_igbt.PopIn();
                _upper_diode.PopIn();
                _lower_igbt.PopIn();
                _lower_diode.PopIn();
            }
        }

        /// <summary>
        /// The value is kept so displays created by a later Start use it, and it is pushed into
        /// existing displays at once.
        /// </summary>
        public void SetMinValidI(double min_valid_i)
        {
            Console.WriteLine("Scat: set min valid current to " + min_valid_i.ToString() + "A");
            _min_valid_i = min_valid_i;
            if (_upper_igbt != null)
            {
                _upper_igbt.SetMinValidI(_min_valid_i);
                _lower_igbt.SetMinValidI(_min_valid_i);
                _upper_diode.SetMinValidI(_min_valid_i);
                _lower_diode.SetMinValidI(_min_valid_i);
            }
        }

        /// <summary>
        /// Always returns Jet. The scheme passed to the constructor is used only to build _colours.
        /// </summary>
        public ColourSchemes.ColourScheme GetColourScheme()
        {
            return ColourSchemes.ColourScheme.Jet;
        }

        public double GetAxesBorder()
        {
            return _axes_border;
        }

        /// <summary>
        /// Ignored before Start. Each sample carries an upper and a lower half, and each half goes
        /// to exactly one of that side's two displays.
        /// </summary>
        public void QueueDataSample(Sample sample)
        {
            if (_started)
            {
                double upper_diode_temp, upper_igbt_temp, lower_diode_temp, lower_igbt_temp;
                // Actual and Estimate give each of the four devices its own junction temperature.
                // The Tref cases give all four the same reference value, and any unlisted source
                // falls back to Tref1.
                switch (Options.TempSource)
                {
                    case ScatterTempSource.Actual:
                        upper_diode_temp = sample.Upper.TjdActDegC;
                        upper_igbt_temp = sample.Upper.TjiActDegC;
                        lower_diode_temp = sample.Lower.TjdActDegC;
                        lower_igbt_temp = sample.Lower.TjiActDegC;
                        break;
                    case ScatterTempSource.Estimate:
                        upper_diode_temp = sample.Upper.TjdEstDegC;
                        upper_igbt_temp = sample.Upper.TjiEstDegC;
                        lower_diode_temp = sample.Lower.TjdEstDegC;
                        lower_igbt_temp = sample.Lower.TjiEstDegC;
                        break;
                    case ScatterTempSource.Tref1:
                    default:
                        upper_diode_temp = upper_igbt_temp = lower_diode_temp = lower_igbt_temp = sample.Tref1DegC;
                        break;
                    case ScatterTempSource.Tref2:
                        upper_diode_temp = upper_igbt_temp = lower_diode_temp = lower_igbt_temp = sample.Tref2DegC;
                        break;
                    case ScatterTempSource.Tref3:
                        upper_diode_temp = upper_igbt_temp = lower_diode_temp = lower_igbt_temp = sample.Tref3DegC;
                        break;
                }

                //Begin upper device.

                if (sample.Upper.I < 0)
                {
                    // Negative current is treated as diode conduction. The half is passed through
                    // CorrectForDiode in place before queueing, while zero or positive current
                    // goes to the IGBT display.
                    sample.Upper.CorrectForDiode();
                    _upper_diode.QueueSample(sample.Upper, upper_diode_temp);
                }
                else
                {
                    _upper_igbt.QueueSample(sample.Upper, upper_igbt_temp);
                }

                //Now lower device.

                if (sample.Lower.I < 0)
                {

                    // Same rule for the lower half: a negative current sends it to the lower
                    // diode, otherwise it goes to the lower IGBT.
                    sample.Lower.CorrectForDiode();
                    _lower_diode.QueueSample(sample.Lower, lower_diode_temp);
                }
                else
                {
                    _lower_igbt.QueueSample(sample.Lower, lower_igbt_temp);
                }
            }

        }

        public long GetLastDrawMs()
        {
            return _last_draw_ms;
        }

        public long GetLastDispTicks()
        {
            return _last_disp_ticks;
        }

        /// <summary>
        /// Converts the averaged tick count to milliseconds. At a Stopwatch frequency of 10,000,000
        /// ticks per second, 25,000 ticks give 2.5 ms.
        /// </summary>
        public double GetLastDispMs()
        {
            return (_last_disp_ticks * 1000.0) / Stopwatch.Frequency;
        }

        public void QueueDataSample(List<Sample> samples)
        {
            foreach (var s in samples) QueueDataSample(s);
        }

        /// <summary>
        /// Reads only the upper IGBT display. All four are drawn together in each Draw, so their
        /// counts advance in step.
        /// </summary>
        public uint GetFrameCount(bool reset)
        {
            if (!_started) return 0;
            return _upper_igbt.FrameCount(reset);
        }

        /// <summary>
        /// Passes the factor to both layers of every display. A layer fades its history once its
        /// draw count reaches alpha interval times this factor, so a factor of 2 halves how often
        /// fading happens.
        /// </summary>
        public void AdjustFrameRate(double adjust)
        {
            if (_upper_igbt == null) return;
            _upper_igbt.AdjustForFrameRate(adjust);
            _lower_igbt.AdjustForFrameRate(adjust);
            _lower_diode.AdjustForFrameRate(adjust);
            _upper_diode.AdjustForFrameRate(adjust);

        }

        public void MousePresent(bool is_present)
        {
            _mouse_present = is_present;
        }

        /// <summary>
        /// While a drag is active, the lens's top-left corner follows the pointer minus the grab
        /// offset recorded in ZoomClick, so the lens does not jump under the cursor.
        /// </summary>
        public void MouseLocation(int x, int y)
        {
            _mouse_present = true;
            _mouse_x = x;
            _mouse_y = y;

            if (_zoom_drag_active)
            {
                _zoom_x = _mouse_x - _zoom_drag_offset_x;
                _zoom_y = _mouse_y - _zoom_drag_offset_y;
            }
        }

        /// <summary>
        /// The lens is repositioned only when zoom goes from off to on: x = PlotOriginX + 10 and y
        /// = 0.3 × PlotHeight. Re-enabling an already enabled zoom keeps its current place.
        /// </summary>
        public void EnableZoom(bool enable)
        {
            if (!_enable_zoom && enable)
            {
                _zoom_x = PlotOriginX + 10;
                _zoom_y = PlotHeight / 2 - PlotHeight / 5;
                _zoom_drag_active = false;
            }

            _enable_zoom = enable;
            Console.WriteLine("Zoom is " + (_enable_zoom ? "Enabled" : "Disabled"));
        }

        /// <summary>
        /// In the overview, the click's quadrant picks the device: the left half is the IGBTs, the
        /// right half the diodes, and the top is the upper side. In an 800 by 600 window, a click
        /// at (500, 100) selects UpperDiode. The overlay is redrawn because titles and axes differ
        /// between views.
        /// </summary>
        public void MouseClicked(int x, int y)
        {
            if (_update_state == UpdateStates.Overview)
            {
                if (x < (int)(Width / 2))
                {
                    if (y < (int)(Height / 2))
                        _update_state = UpdateStates.UpperIBGT;
                    else
                        _update_state = UpdateStates.LowerIGBT;
                }
                else
                {
                    if (y < (int)(Height / 2))
                        _update_state = UpdateStates.UpperDiode;
                    else
                        _update_state = UpdateStates.LowerDiode;
                }

                
                Insight.Event.RaiseEvent(Insight.Event.Values.ScatPlotDevice_ENTERED, "Device entered");
                DrawOverlay();
            }
            else
            {
                // In a detail view the lens is tested first, so a click inside it starts a drag
                // and never also counts as a back press. ZoomClick also changes the anchor state
                // on clicks outside the lens.
                if (ZoomClick(x, y))
                {
                    Console.WriteLine("Zoom drag start...\n");
                }
              
                //Is back square clicked?
                else if (InBackSquare(x, y))
                {
                    DisplayOverview();
                    Insight.Event.RaiseEvent(Insight.Event.Values.ScatPlotDevicePlot_END, "");
                }
            }
        }

        /// <summary>
        /// Releasing after a drag only ends the drag. Otherwise, if the lens was anchored before
        /// the press, it is anchored again. The source therefore follows the pointer only while the
        /// button is held.
        /// </summary>
        public void MouseReleased(int x, int y)
        {
            if (_zoom_drag_active)
            {
                _zoom_drag_active = false;
                return;
            }

            if (_zoom_was_anchored)
                _zoom_anchored = true;
        }

        public void DisplayOverview()
        {
            _update_state = UpdateStates.Overview;
            DrawOverlay();

        }

        public bool DisplayingOverview()
        {
            return _update_state == UpdateStates.Overview;
        }

        /// <summary>
        /// Draw the plots. Must be called in GUI thread.
        /// </summary>
        public void Draw()
        {
            // Must run on the GUI thread before UpdateArea. The condition parses as started and
            // (not paused or resized), so a resize still redraws while paused.
            Dimension current_dim = new Dimension((int)PlotWidth, (int)PlotHeight);
            bool resized = _prev_dim != null && current_dim != _prev_dim;
            if (_started && !_paused | resized)
            {
                _draw_sw.Restart();

                if (resized)
                {
                    // Keeps the lens and its sampled region at the same relative place after a
                    // resize. If the plot width halves, with PlotOriginX 50 and _axes_border 60, a
                    // lens at x = 260 moves to 50 + (260 - 60) × 0.5 = 150.
                    double ratio_w = (double)current_dim.Width / (double)_prev_dim.Width;
                    double ratio_h = (double)current_dim.Height / (double)_prev_dim.Height;
                    _zoom_source_x = -PlotOriginX + (_zoom_source_x + _axes_border) * ratio_w;
                    _zoom_source_y = _zoom_source_y * ratio_h;
                    _zoom_x = PlotOriginX + (_zoom_x - _axes_border) * ratio_w;
                    _zoom_y = _zoom_y * ratio_h;
                }

                // The overlay is sized to the window, so it is built on the first Draw and rebuilt
                // on every resize.
                bool create_overlay = resized || _prev_dim == null;
                _prev_dim = current_dim;

                // Each display empties its queued samples into its layers and returns surfaces
                // sized to the current plot.
                _ui = _upper_igbt.Draw(current_dim);
                _ud = _upper_diode.Draw(current_dim);
                _li = _lower_igbt.Draw(current_dim);
                _ld = _lower_diode.Draw(current_dim);

                if (create_overlay)
                {
                    DrawOverlay();
                }

                _draw_sw.Stop();
                // After 50 timed draws, the next call computes their integer average and resets.
                // That call's own time is not included in any batch.
                if (_draw_count < 50)
                {
                    _draw_accum += _draw_sw.ElapsedMilliseconds;
                    ++_draw_count;
                }
                else
                {
                    _last_draw_ms = _draw_accum / _draw_count;
                    _draw_accum = 0;
                    _draw_count = 0;
                }
            }
        }

        /// <summary>
        /// Replaces the overlay with a fresh transparent surface that is compatible with the window
        /// currently in use.
        /// </summary>
        private void DrawOverlay()
        {
            if (_overlay_surface != null) _overlay_surface.Dispose();
            Context c = Gdk.CairoHelper.Create(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow);
            Surface target = c.GetTarget();
            c.Dispose();
            _overlay_surface = target.CreateSimilar(Content.ColorAlpha, (int)Width, (int)Height);
            target.Dispose();
            c = new Context(_overlay_surface);

            Colour colour = new Colour(1, 1, 1);

            //The font extents position the titles at the top of the plots.
            c.Save();
            c.SetFontSize(20);
            // detail_font_y centres a 20-point title in the band above the plot and is used by
            // the single-device views. overview_font_y is used by the half-scale overview. For
            // example, with PlotOriginY = 35 detail_font_y is 17.5 minus half the font height.
            double detail_font_y = PlotOriginY / 2 - (c.FontExtents.Ascent + c.FontExtents.Descent) / 2;
            double overview_font_y = 30 - (c.FontExtents.Ascent + c.FontExtents.Descent);
            c.Restore();

            switch (this._update_state)
            {
                case UpdateStates.Overview:
                    // Everything below is drawn at half scale, so adding Width or Height moves a
                    // plot into the right or bottom quadrant. With Width 800, the upper diode axes
                    // start at 60 + 800 - 30 = 830 scaled units, or 415 px.
                    c.Scale(0.5, 0.5);
                    DrawAxes(c, _axes_border + _overview_x_offset, _overview_y_offset, true);
                    DrawTitle(c, _ui, "Upper IGBT", _overview_x_offset, overview_font_y, 40, colour);
                    DrawAxes(c, _axes_border + Width + _overview_x_offset, _overview_y_offset, true);
                    DrawTitle(c, _ud, "Upper Diode", Width + _overview_x_offset, overview_font_y, 40, colour);
                    DrawAxes(c, _axes_border + _overview_x_offset, Height + _overview_y_offset, true);
                    DrawTitle(c, _li, "Lower IGBT", _overview_x_offset, Height + overview_font_y, 40, colour);
                    DrawAxes(c, (Width + _axes_border) + _overview_x_offset, Height + _overview_y_offset, true);
                    DrawTitle(c, _ld, "Lower Diode", Width + _overview_x_offset, Height + overview_font_y, 40, colour);
                    string label = "Click a plot for more detail";
                    c.SetFontSize(24);
                    TextExtents te = c.TextExtents(label);
                    // Horizontal position Width in scaled units is the window's centre, so the
                    // hint is centred across both columns, just below the top row.
                    c.MoveTo(Width - te.Width / 2, Height + 30 - (c.FontExtents.Ascent + c.FontExtents.Descent) / 4);
                    c.ShowText(label);
                    break;

                case UpdateStates.LowerIGBT:
                    DrawAxes(c, PlotOriginX, PlotOriginY, false);
                    DrawTitle(c, _li, "Lower IGBT", 0, detail_font_y, 20, colour);
                    DrawTempSource(c);
                    break;

                case UpdateStates.UpperIBGT:
                    DrawAxes(c, PlotOriginX, PlotOriginY, false);
                    DrawTitle(c, _ui, "Upper IGBT", 0, detail_font_y, 20, colour);
                    DrawTempSource(c);
                    break;

                case UpdateStates.UpperDiode:
                    DrawAxes(c, PlotOriginX, PlotOriginY, false);
                    DrawTitle(c, _ud, "Upper Diode", 0, detail_font_y, 20, colour);
                    DrawTempSource(c);
                    break;

                case UpdateStates.LowerDiode:
                    DrawAxes(c, PlotOriginX, PlotOriginY, false);
                    DrawTitle(c, _ld, "Lower Diode", 0, detail_font_y, 20, colour);
                    DrawTempSource(c);
                    break;

            }

            c.Dispose();
        }

        /// <summary>
        /// Writes the temperature source right-aligned above the plot's top right corner. It
        /// indexes the array with (int)Options.TempSource, so the enum's values must be 0 to 4 in
        /// the array's order.
        /// </summary>
        private void DrawTempSource(Context c)
        {
            c.Save();
            string[] text = { "Estimated Tj", "Actual Tj", "Tref 1", "Tref 2", "Tref 3" };
            c.SetSourceRGB(1, 1, 1);
            c.SetFontSize(12);
            string to_show = "TRef source is " + text[(int)Options.TempSource];
            double pos_y = PlotOriginY - 10;
            double pos_x = PlotOriginX + PlotWidth - c.TextExtents(to_show).Width;
            c.MoveTo(pos_x, pos_y);
            c.ShowText(to_show);
            c.Restore();
        }

        /// <summary>
        /// Update drawing area if data is avaible. Call Draw() first.
        /// </summary>
        public void UpdateArea()
        {
            // Each update first paints the whole window black. If the size changed since Draw, the
            // snapshots no longer fit, so only the black frame is shown until the next Draw.
            if (_started)
            {
                OnUpdateStart();

                DrawingArea area = PoppedOut ? _popped_area : _area;

                Context c = Gdk.CairoHelper.Create(area.GdkWindow);
                c.SetSourceRGB(0, 0, 0);
                c.Paint();

                if (_prev_dim.Height != PlotHeight || _prev_dim.Width != PlotWidth)
                {
                    Console.WriteLine("UpdateArea: skipping update due to resize!");
                }
                else
                {
                    switch (_update_state)
                    {
                        case UpdateStates.Overview:
                            UpdateOverview(c);
                            break;
                        case UpdateStates.UpperIBGT:
                            UpdateDevice(c, _ui);
                            break;
                        case UpdateStates.LowerIGBT:
                            UpdateDevice(c, _li);
                            break;
                        case UpdateStates.UpperDiode:
                            UpdateDevice(c, _ud);
                            break;
                        case UpdateStates.LowerDiode:
                            UpdateDevice(c, _ld);
                            break;
                    }
                }
                // Both the target surface and the context are disposed each update, since a new
                // context is created for the window every time.
                c.GetTarget().Dispose();
                c.Dispose();

                OnUpdateEnd();
            }
        }

        /// <summary>
        /// While popped out, the original area shows only a centred grey "Popped Out" message on
        /// black.
        /// </summary>
        public void UpdateWhilstPopped()
        {
            if (PoppedOut)
            {
                Context c = Gdk.CairoHelper.Create(_area.GdkWindow);
                c.SetSourceRGB(0, 0, 0);
                c.Paint();

                string popped_message = "Popped Out";
                c.SetFontSize(15);
                c.SetSourceRGB(0.8, 0.8, 0.8);
                TextExtents te = c.TextExtents(popped_message);
                c.MoveTo(_area.Allocation.Width / 2 - te.Width / 2, _area.Allocation.Height / 2 + (c.FontExtents.Ascent + c.FontExtents.Descent) / 2);
                c.ShowText(popped_message);
                c.Dispose();
            }
        }

        /// <summary>
        /// Paints the plot first and the overlay over it. The lens then goes above both, and the
        /// back square and temperature are drawn last so they stay on top.
        /// </summary>
        private void UpdateDevice(Context c, Items items)
        {
            DrawPlot(c, false, items, PlotOriginX, PlotOriginY);
            if (_overlay_surface != null)
            {
                c.SetSource(_overlay_surface);
                c.Paint();
            }

            if (_enable_zoom) DrawZoom(c);
            DrawBackSquare(c, MouseInBackSquare());
            DrawTemp(c, items, PlotOriginX, PlotOriginY);
        }

        //True if clicked in zoom to regard as drag.
        private bool ZoomClick(int x, int y)
        {
            // Only when zoom is on and the lens has been drawn once. The hit test is half-open on
            // the frame rectangle. A hit records the grab offset from the frame corner. A miss
            // remembers the old anchor state and inverts it, which MouseReleased then uses.
            if (_enable_zoom && _zoom_rectangle != default(Rectangle))
            {
                _zoom_drag_active = (x < _zoom_rectangle.X + _zoom_rectangle.Width && x >= _zoom_rectangle.X && y < _zoom_rectangle.Y + _zoom_rectangle.Height && y >= _zoom_rectangle.Y);

                if (_zoom_drag_active)
                {
                    _zoom_drag_offset_x = x - (int)_zoom_rectangle.X;
                    _zoom_drag_offset_y = y - (int)_zoom_rectangle.Y;
                }
                else
                {
                    _zoom_was_anchored = _zoom_anchored;
                    _zoom_anchored = !_zoom_anchored;
                }
            }
            return _zoom_drag_active;
        }

        /// <summary>
        /// Magnifies a region of the window four times into a lens w = PlotWidth / 2.5 wide. With
        /// PlotWidth 748 that is 299.2 px, showing a source region 74.8 px wide. No lens is drawn
        /// in the overview.
        /// </summary>
        private void DrawZoom(Context c)
        {
            if (_update_state != UpdateStates.Overview)
            {
                double ratio = 4;
                double w = PlotWidth / 2.5;
                double h = PlotHeight / 2.5;
                if (_zoom_surface == null || !_zoom_dimension.Compare((int)this.Width, (int)this.Height))
                {
                    Console.WriteLine("New zoom surface!");
                    _zoom_dimension = new Dimension((int)this.Width, (int)this.Height);
                    if (_zoom_surface != null)
                        _zoom_surface.Dispose();
                    _zoom_surface = new ImageSurface(Format.Argb32, (int)w, (int)h);
                }

                Context cr = new Context(_zoom_surface);

                // When not anchored, the source region is centred on the pointer. The offsets are
                // negated because painting a source at offset (sx, sy) brings the window point
                // (-sx, -sy) to the lens corner.
                if (!_zoom_anchored)
                {
                    _zoom_source_x = _mouse_x - w / (ratio * 2.0);
                    _zoom_source_y = _mouse_y - h / (ratio * 2.0);
                    _zoom_source_x = 0 - _zoom_source_x;
                    _zoom_source_y = 0 - _zoom_source_y;

                    // Clamps the region so it starts no further left than x = _axes_border and
                    // ends no further right than the window width.
                    if (_zoom_source_x > -_axes_border)
                        _zoom_source_x = -_axes_border;
                    else if (_zoom_source_x < -Width + w / ratio)
                        _zoom_source_x = -Width + w / ratio;

                    // The vertical clamp keeps the region between the window top and _axes_border
                    // above the window bottom.
                    if (_zoom_source_y > 0)
                        _zoom_source_y = 0;
                    else if (_zoom_source_y < -Height + h / ratio + _axes_border)
                        _zoom_source_y = -Height + (h / ratio + _axes_border);
                }

                Context inner_ctx = Gdk.CairoHelper.Create(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow);
                Surface src = inner_ctx.GetTarget();

                inner_ctx.Dispose();
                // The 4× scale is applied before the source offset, so the offset and the filled
                // rectangle are in unmagnified pixels. The rectangle fills the whole lens surface.
                cr.Scale(ratio, ratio);
                cr.SetSource(src, _zoom_source_x, _zoom_source_y);
                Rectangle zoom_rect = new Rectangle(0, 0, w, h);
                cr.Rectangle(zoom_rect);
                cr.Fill();
                src.Dispose();
                c.SetSource(_zoom_surface, _zoom_x, _zoom_y);
                c.Paint();
                cr.Dispose();
                // The frame is stored for hit-testing in ZoomClick. It is blue while dragging and
                // translucent white otherwise.
                _zoom_rectangle = new Rectangle(_zoom_x - 2, _zoom_y - 2, w + 4, h + 4);
                c.LineWidth = 2.5;
                if (_zoom_drag_active)
                    c.SetSourceRGBA(0.2980392156862745, 0.5215686274509804, 0.8588235294117647, 1);
                else
                    c.SetSourceRGBA(1, 1, 1, 0.5);
                c.Rectangle(_zoom_rectangle);
                c.Stroke();

                // The crosshair, value readouts and dashed source outline are drawn only when no
                // drag is in progress.
                if (!_zoom_drag_active)
                {
                    c.SetSourceRGBA(1, 1, 1, 1);
                    c.LineWidth = 1;
                    c.MoveTo(_zoom_x + w / 2 - 10, _zoom_y + h / 2);
                    c.LineTo(_zoom_x + w / 2 + 10, _zoom_y + h / 2);

                    c.MoveTo(_zoom_x + w / 2, _zoom_y + h / 2 + 10);
                    c.LineTo(_zoom_x + w / 2, _zoom_y + h / 2 - 10);
                    c.Stroke();

                    double y, x;
                    // Converts the centre of the sampled region into range positions. For y, with
                    // PlotHeight 505, lens height 202 and source top at 200, the centre is at
                    // 225.25, which is 190.25 below the plot top. That gives t = 1 - 190.25 / 505
                    // ≈ 0.623 from the bottom. The x position t2 is measured from the left edge in
                    // the same way.
                    double t = 1 - (-_zoom_source_y - PlotOriginY + h / (ratio * 2)) / PlotHeight;
                    PrintZoomInfo(c, w, t, Options.RangeI, 2, _zoom_y + h, "Amps", out x, out y);
                    double t2 = (-_zoom_source_x - PlotOriginX + w / (ratio * 2)) / PlotWidth;
                    PrintZoomInfo(c, w, t2, Options.RangeVce, 2, y, "Volts", out x, out y);

                    // Dashed outline of the sampled region in window coordinates. It is white when
                    // anchored and blue while it follows the pointer.
                    Rectangle box_rect = new Rectangle(-_zoom_source_x, -_zoom_source_y, w / ratio, h / ratio);
                    if (_zoom_anchored)
                        c.SetSourceRGBA(1, 1, 1, 0.75);
                    else
                        c.SetSourceRGBA(0.2980392156862745, 0.5215686274509804, 0.8588235294117647, 1);
                    c.LineWidth = 1;
                    c.Save();
                    double[] dashes = { 10, 5 };
                    c.SetDash(dashes, 0);
                    c.Rectangle(box_rect);

                    c.LineJoin = LineJoin.Round;
                    c.Stroke();
                    c.Restore();
                }
            }
        }

        /// <summary>
        /// The label is right-aligned 10 px inside the lens, with its top 5 px above y_offset less
        /// its height. The y written back lets the next call stack its line above this one. "??" is
        /// shown when the range gives no value for the position.
        /// </summary>
        private void PrintZoomInfo(Context c, double width, double pos, Range range, int dec_places, double y_offset, String suffix, out double x, out double y)
        {
            c.SetFontSize(13);
            double value;
            string to_show;
            if (range.GetValueFromPosition(pos, out value))
                to_show = string.Format("{0:N" + dec_places.ToString() + "} " + suffix, value);
            else
                to_show = "?? " + suffix;

            TextExtents te = c.TextExtents(to_show);
            x = _zoom_x + width - te.Width - 10;
            y = y_offset - te.Height - 5;
            c.MoveTo(x, y);
            c.ShowText(to_show);
        }

        /// <summary>
        /// Restarts the display stopwatch so it times just this UpdateArea.
        /// </summary>
        private void OnUpdateStart()
        {
            _disp_sw.Stop();
            _disp_sw.Restart();
        }

        /// <summary>
        /// Averages ticks over 50 updates, like the draw statistics. The PNG is written here, after
        /// the frame is painted, so the capture includes it.
        /// </summary>
        private void OnUpdateEnd()
        {
            if (_disp_count < 50)
            {
                _disp_accum += _disp_sw.ElapsedTicks;
                ++_disp_count;
            }
            else
            {
                _last_disp_ticks = _disp_accum / _disp_count;
                _disp_accum = 0;
                _disp_count = 0;
            }

            if (_topng_fn != null)
            {
                ToPNG();
            }
        }

        /// <summary>
        /// Get the temperature that the scatter function is currently displaying.
        /// </summary>
        /// <param name="tdegC"></param>
        /// <returns>returns true if there is a possible temperature, false if there isn't.</returns>
        public bool GetDeviceTemp(out double tdegC)
        {
            // Returns the snapshot temperature of the device shown in detail. The overview, no
            // snapshot yet, or not started all give false with 0.
            if (_started)
            {
                switch (_update_state)
                {
                    case UpdateStates.UpperIBGT:
                        if (_ui != null)
                        {
                            tdegC = _ui.TDegC;
                            return true;
                        }
                        else
                        {
                            break;
                        }
                    case UpdateStates.UpperDiode:
                        if (_ud != null)
                        {
                            tdegC = _ud.TDegC;
                            return true;
                        }
                        else
                        {
                            break;
                        }
                    case UpdateStates.LowerIGBT:
                        if (_li != null)
                        {
                            tdegC = _li.TDegC;
                            return true;
                        }
                        else
                        {
                            break;
                        }
                    case UpdateStates.LowerDiode:
                        if (_ld != null)
                        {
                            tdegC = _ld.TDegC;
                            return true;
                        }
                        else
                        {
                            break;
                        }

                }
            }
            tdegC = 0;
            return false;
        }

        private void UpdateOverview(Context c)
        {

            // Finds the hovered quadrant with the same split as MouseClicked, so the highlighted
            // plot is the one a click would open.
            bool ui = false, ud = false, li = false, ld = false;

            if (_mouse_present)
            {
                if (_mouse_x < (int)(Width / 2))
                {
                    if (_mouse_y < (int)(Height / 2))
                        ui = true;
                    else
                        li = true;
                }
                else
                {
                    if (_mouse_y < (int)(Height / 2))
                        ud = true;
                    else
                        ld = true;
                }
            }

            c.Save();
            // Plots are drawn at half scale, with the same offsets DrawOverlay used for axes, so
            // the two line up.
            c.Scale(0.5, 0.5);
            UpdateOverviewPlot(c, ui, _ui, _axes_border + _overview_x_offset, _overview_y_offset);
            UpdateOverviewPlot(c, ud, _ud, Width + _axes_border + _overview_x_offset, _overview_y_offset);
            UpdateOverviewPlot(c, li, _li, _axes_border + _overview_x_offset, Height + _overview_y_offset);
            UpdateOverviewPlot(c, ld, _ld, (Width + _axes_border) + _overview_x_offset, Height + _overview_y_offset);

            c.Restore();

            // The overlay is painted after Restore, at full scale, because its contents were
            // already drawn at half scale.
            if (_overlay_surface != null)
            {
                c.SetSource(_overlay_surface);
                c.Paint();
            }
        }

        private void UpdateOverviewPlot(Context c, bool mouse_inside, Items items, double x, double y)
        {
            DrawPlot(c, mouse_inside, items, x, y);
            DrawTemp(c, items, x, y);
        }

        /// <summary>
        /// The title is centred over a plot shifted by xoffset. The baseline is placed at yoffset -
        /// YBearing + Descent, so the top of the ink sits Descent below yoffset whatever the font
        /// size.
        /// </summary>
        private void DrawTitle(Context c, Items items, string title, double xoffset, double yoffset, double font_size, Colour colour)
        {
            c.SetFontSize(font_size);
            FontExtents fe = c.FontExtents;
            TextExtents te = c.TextExtents(title);
            double x = xoffset + PlotOriginX + PlotWidth / 2 - te.Width / 2;
            double y = yoffset;
            c.SetSourceRGBA(colour.R, colour.G, colour.B, 1);
            c.MoveTo(x, y - te.YBearing + fe.Descent);
            c.ShowText(title);
        }

        private void DrawTemp(Context c, Items items, double x, double y)
        {
            // A NaN temperature means the display has received no point for more than 2 seconds,
            // so no reading is shown. Otherwise the text is coloured by where the value falls in
            // RangeTRef and set 12 px in from the plot's bottom right.
            if (!double.IsNaN(items.TDegC))
            {
                c.Save();
                double font_size = 35;
                c.SetFontSize(font_size);
                Colour colour = ColourSchemes.GetColourFromRange(_colours, Options.RangeTRef, items.TDegC);
                string temp_str = string.Format("{0:N1}°C", items.TDegC);
                TextExtents te = c.TextExtents(temp_str);
                c.SetSourceRGBA(colour.R, colour.G, colour.B, 1);
                c.MoveTo(x + PlotWidth - 12 - te.Width, y + PlotHeight - 12);
                c.ShowText(temp_str);
                c.Restore();
            }
        }

        private bool MouseInBackSquare()
        {
            return _mouse_present && InBackSquare(_mouse_x, _mouse_y);
        }

        /// <summary>
        /// The back square is one fifteenth of the plot in each direction, at its top right. With
        /// PlotWidth 748, it spans x from about 747.1 to 797. DrawBackSquare repeats this geometry,
        /// so both must change together.
        /// </summary>
        private bool InBackSquare(double x, double y)
        {
            double back_width = PlotWidth / 15;
            double back_height = PlotHeight / 15;
            double back_x = PlotOriginX + (PlotWidth - back_width - 1);
            double back_y = PlotOriginY;
            return x >= back_x && x < back_x + back_width && y >= back_y && y < back_y + back_height;
        }

        private void DrawBackSquare(Context c, bool active)
        {
            c.Save();
            c.SetSourceRGBA(0.2980392156862745, 0.5215686274509804, 0.8588235294117647, active ? 0.9 : 0.6);
            double back_width = PlotWidth / 15;
            double back_height = PlotHeight / 15;
            double back_x = PlotOriginX + (PlotWidth - back_width - 1);
            double back_y = PlotOriginY;
            Rectangle box = new Rectangle(back_x, back_y, back_width, back_height);
            c.Rectangle(box);
            c.Fill();

            //Add a line around the square
            c.LineWidth = 1;
            c.Rectangle(box);
            c.LineJoin = LineJoin.Round;
            c.SetSourceRGBA(1, 1, 1, active ? 1 : 0.5);
            c.Stroke();

            string back_msg = "< BACK";
            double fsize = 0.0;
            TextExtents te;
            // Grows the font in 0.5 steps until the label is at least 70% of the square's width.
            // It runs at least once, so the size is never 0.
            do
            {
                fsize += 0.5;
                c.SetFontSize(fsize);
                te = c.TextExtents(back_msg);
            } while (te.Width < back_width * 0.7);

            c.SetSourceRGBA(1, 1, 1, active ? 1 : 0.5);
            TextExtents te2 = c.TextExtents(back_msg);
            c.MoveTo(back_x + back_width / 2 - te2.Width / 2, back_y + back_height / 2 + te2.Height / 2);
            c.ShowText(back_msg);
            c.Restore();
        }

        /// <summary>
        /// Draw the axes at x,y (top left corner of the plot).
        /// </summary>
        /// <param name="c"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="omit_text"></param>
        private void DrawAxes(Context c, double x, double y, bool omit_text)
        {
            // Dots are spaced at one fiftieth of the plot: one unit drawn, PlotHeight / 50 - 1
            // left blank. Vertical lines use the height for spacing, and horizontal lines below
            // use the width.
            double[] dashes = { 1, PlotHeight / 50 - 1 };

            c.SetSourceRGBA(1, 1, 1, 1);
            c.LineWidth = 1;
            c.SetFontSize(12);

            double dx = PlotWidth / 10, v;
            double vce = Options.RangeVce.Min;

            // Nine interior grid lines at tenths of the width. The 1e-5 margin keeps rounding in
            // the summed position from adding a line on the right border.
            for (double pos_x = x + dx; pos_x < x + PlotWidth - 1e-5; pos_x += dx)
            {
                vce += Options.RangeVce.Extent / 10;
                string text = string.Format("{0:N2}", vce);

                c.LineWidth = 1;
                c.Save();
                c.LineCap = LineCap.Round;
                c.SetDash(dashes, 0);
                c.MoveTo(pos_x, y);
                c.LineTo(pos_x, y + PlotHeight);
                c.Stroke();
                c.Restore();
                // The voltage label is skipped once the accumulated value reaches Max. In the
                // overview, omit_text suppresses all labels.
                if (!omit_text && vce < Options.RangeVce.Max)
                {
                    c.MoveTo(pos_x - c.TextExtents(text).Width / 2, y + PlotHeight + 2 + c.FontExtents.Ascent);
                    c.ShowText(text);
                }
            }

            dashes[0] = 1;
            dashes[1] = PlotWidth / 50 - 1;
            dx = PlotHeight / 10;
            double i = Options.RangeI.Max;
            // Current labels count down from Max, because y grows downward, and stop before Min.
            for (double pos_y = y + dx; pos_y < y + PlotHeight - 1e-5; pos_y += dx)
            {
                i -= Options.RangeI.Extent / 10;
                string text = string.Format("{0:N0}", i);
                c.Save();

                c.LineCap = LineCap.Round;
                c.SetDash(dashes, 0);
                c.MoveTo(x, pos_y);
                c.LineTo(x + PlotWidth, pos_y);
                c.Stroke();
                c.Restore();
                if (!omit_text && i > Options.RangeI.Min)
                {
                    PrintVertical(c, text, x - 5, pos_y + c.TextExtents(text).Width / 2);
                }
            }

            //Border
            c.LineCap = LineCap.Square;
            c.LineWidth = 1;
            c.SetSourceRGBA(0.2980392156862745, 0.5215686274509804, 0.8588235294117647, 1);
            c.MoveTo(x, y);
            c.LineTo(x + PlotWidth, y);
            c.LineTo(x + PlotWidth, y + PlotHeight);
            c.LineTo(x, y + PlotHeight);
            c.ClosePath();
            c.Stroke();
            // Short ticks every fiftieth of the way along all four borders, 5 px long, pointing
            // inward.
            for (double pos_x = x; pos_x < x + PlotWidth; pos_x += PlotWidth / 50)
            {
                c.MoveTo(pos_x, y);
                c.LineTo(pos_x, y + 5);
                c.MoveTo(pos_x, y + PlotHeight - 5);
                c.LineTo(pos_x, y + PlotHeight);
                c.Stroke();
            }
            for (double pos_y = y; pos_y < y + PlotHeight; pos_y += PlotHeight / 50)
            {
                c.MoveTo(x, pos_y);
                c.LineTo(x + 5, pos_y);
                c.MoveTo(x + PlotWidth - 5, pos_y);
                c.LineTo(x + PlotWidth, pos_y);
                c.Stroke();

            }

            if (!omit_text)
            {
                PrintYAxisLabel(c, "I<sub>C(on)</sub>(Amps)", x, y);
                PrintXAxisLabel(c, "V<sub>CE(on)</sub>(Volts)", x, y);
            }

        }
        /// <summary>
        /// Draw the plot at x,y (top left corner of the plot).
        /// </summary>
        /// <param name="c"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        private void DrawPlot(Context c, bool area_active, Items items, double x, double y)
        {
            // Layers are the black background, then long-term history, then short-term points.
            // Positions are cast to whole pixels.
            c.SetSourceSurface(items.BG, (int)x, (int)y);
            c.Paint();

            c.SetSourceSurface(items.LtData, (int)x, (int)y);
            c.Paint();

            // While paused, only the background and long-term history are shown.
            if (!_paused)
            {
                c.SetSourceSurface(items.StData, (int)x, (int)y);
                c.Paint();
            }

            //Highlight the panel with a frame when it is active.
            if (area_active)
            {
                // The highlight is inset 1.5 px so the 3 px stroke stays inside the plot.
                Rectangle perimeter = new Rectangle(x + 1.5, y + 1.5, PlotWidth - 3, PlotHeight - 3);
                c.SetSourceRGBA(0.2980392156862745, 0.5215686274509804, 0.8588235294117647, 0.9);
                c.Rectangle(perimeter);
                c.LineWidth = 3;
                c.LineJoin = LineJoin.Round;
                c.Stroke();
            }
        }

        /// <summary>
        /// New values are stored for displays created later. Existing displays get them at once and
        /// are cleared, so old points drawn under the previous fading do not linger. Clear has no
        /// effect before Start.
        /// </summary>
        public void SetAlpha(double lt_alpha, uint lt_alpha_interval, double st_alpha, uint st_alpha_interval)
        {
            _lt_alpha = lt_alpha;
            _lt_alpha_interval = lt_alpha_interval;
            _st_alpha = st_alpha;
            _st_alpha_interval = st_alpha_interval;

            //Force a restart with new alpha values.
            if (_upper_igbt != null)
            {
                _upper_igbt.SetAlpha(_lt_alpha, _lt_alpha_interval, _st_alpha, _st_alpha_interval);
                _lower_igbt.SetAlpha(_lt_alpha, _lt_alpha_interval, _st_alpha, _st_alpha_interval);
                _upper_diode.SetAlpha(_lt_alpha, _lt_alpha_interval, _st_alpha, _st_alpha_interval);
                _lower_diode.SetAlpha(_lt_alpha, _lt_alpha_interval, _st_alpha, _st_alpha_interval);
                Clear();
            }
        }

        /// <summary>
        /// Start the scatter displays.
        /// </summary>
        public void Start(bool clear)
        {
            // Acts only when not started or when paused. A paused view with clear false simply
            // resumes with its existing displays.
            if (!_started || _paused)
            {

                _paused = false;
                // Any existing displays are disposed and four new ones are built at the current
                // plot size. Note that height is passed before width.
                if (clear || _upper_igbt == null)
                {
                    if (_upper_igbt != null)
                    {
                        _upper_igbt.Dispose();
                        _lower_igbt.Dispose();
                        _upper_diode.Dispose();
                        _lower_diode.Dispose();
                    }
                    _upper_igbt = new ScatterDisplay(_area,
                        (int)PlotHeight,
                        (int)PlotWidth,
                        Options.RangeI,
                        _min_valid_i,
                        Options.RangeVce,
                        Options.RangeTRef,
                        _lt_alpha,
                        _lt_alpha_interval,
                        _st_alpha,
                        _st_alpha_interval,
                        _colours
                    );
                    _lower_igbt = new ScatterDisplay(_area,
                        (int)PlotHeight,
                        (int)PlotWidth,
                        Options.RangeI,
                        _min_valid_i,
                        Options.RangeVce,
                        Options.RangeTRef,
                        _lt_alpha,
                        _lt_alpha_interval,
                        _st_alpha,
                        _st_alpha_interval,
                        _colours
                    );

                    _upper_diode = new ScatterDisplay(_area,
                        (int)PlotHeight,
                        (int)PlotWidth,
                        Options.RangeI,
                        _min_valid_i,
                        Options.RangeVce,
                        Options.RangeTRef,
                        _lt_alpha,
                        _lt_alpha_interval,
                        _st_alpha,
                        _st_alpha_interval,
                        _colours
                    );
                    _lower_diode = new ScatterDisplay(_area,
                        (int)PlotHeight,
                        (int)PlotWidth,
                        Options.RangeI,
                        _min_valid_i,
                        Options.RangeVce,
                        Options.RangeTRef,
                        _lt_alpha,
                        _lt_alpha_interval,
                        _st_alpha,
                        _st_alpha_interval,
                        _colours
                    );
                }
                _started = true;
            }
        }

        /// <summary>
        /// Empties both layers of every display and redraws the overlay. Ignored before Start.
        /// </summary>
        public void Clear()
        {
            if (_started)
            {
                _upper_igbt.Clear();
                _lower_igbt.Clear();
                _upper_diode.Clear();
                _lower_diode.Clear();
                DrawOverlay();
            }
        }

        public void Pause(bool pause)
        {
            _paused = pause;
        }

        /// <summary>
        /// Only records the file name. The image is written at the end of the next UpdateArea, so a
        /// false return means the view was not started.
        /// </summary>
        public bool ToPNG(string fn)
        {
            if (_started)
            {
                _topng_fn = fn;
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ToPNG()
        {
            // Copies the window's current contents into a window-sized image. The Source operator
            // copies pixels and alpha exactly instead of blending. The name is cleared so each
            // request produces one file.
            Context c = Gdk.CairoHelper.Create(PoppedOut ? _popped_area.GdkWindow : _area.GdkWindow);

            Context copy_ctx = new Context(new ImageSurface(Format.Argb32, (int)Width, (int)Height));
            copy_ctx.Operator = Operator.Source;
            copy_ctx.SetSource(c.GetTarget());
            copy_ctx.Paint();
            copy_ctx.GetTarget().WriteToPng(_topng_fn);
            _topng_fn = null;
            copy_ctx.GetTarget().Dispose();
            copy_ctx.Dispose();
            c.GetTarget().Dispose();
            c.Dispose();
        }

        /// <summary>
        /// Drops the display references without disposing them and leaves _started unchanged.
        /// </summary>
        public void KillThread()
        {
            _upper_igbt = null;
            _lower_igbt = null;
            _upper_diode = null;
            _lower_diode = null;
        }

        /// <summary>
        /// Print the X axis label at the bounding box position.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="markup"></param>
        /// <param name="x"></param>
		/// <param name="y"></param>
		void PrintXAxisLabel(Context c, string markup, double x, double y)
        {
            // The x-axis label is centred on the plot and placed below its bottom edge. The y-axis
            // label is centred on the plot's height at its left edge.
            PrintAxisLabel(c, markup, x + PlotWidth / 2, y + PlotHeight, false);
        }
        /// <summary>
        /// Print the Y axis label at the bounding box position.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="markup"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        void PrintYAxisLabel(Context c, string markup, double x, double y)
        {
            PrintAxisLabel(c, markup, x, y + PlotHeight / 2, true);
        }
        /// <summary>
        /// Uses Pango so markup such as &lt;sub&gt; renders as subscripts. A vertical label is
        /// turned −1.5708 rad, about a quarter turn counter-clockwise, so it reads bottom to top.
        /// It is placed 25 px plus its height to the left of x.
        /// </summary>
        void PrintAxisLabel(Context c, string markup, double x, double y, bool vertical)
        {
            c.Save();
            c.SetSourceRGB(1, 1, 1);

            Pango.Layout layout = Pango.CairoHelper.CreateLayout(c);
            layout.SetMarkup(markup);
            Pango.Rectangle ink, logical;
            layout.GetPixelExtents(out ink, out logical);

            if (vertical)
            {
                c.MoveTo(x - ink.Height - 25, y + ink.Width / 2);
                c.Rotate(-1.5708);
            }
            else
            {
                c.MoveTo(x - ink.Width / 2, y + ink.Height + 5);
            }
            var font_face = c.GetContextFontFace();
            layout.FontDescription = Pango.FontDescription.FromString(font_face.ToString());
            font_face.Dispose();
            Pango.CairoHelper.ShowLayout(c, layout);
            layout.FontDescription.Dispose();
            layout.Dispose();
            c.Restore();
        }

        /// <summary>
        /// Same quarter-turn rotation as vertical axis labels, used for the current values along
        /// the y axis.
        /// </summary>
        void PrintVertical(Context c, string text, double x, double y)
        {
            c.Save();
            c.MoveTo(x, y);
            c.Rotate(-1.5708);
            c.ShowText(text);
            c.Restore();
        }

        /// <summary>
        /// Drops trailing characters until the text fits within the given number of pixels. If
        /// anything was dropped, the last two remaining characters are replaced with "..". For
        /// example, "Temperat" becomes "Temper..".
        /// </summary>
        string TrimString(Context context, string str, double pixels)
        {
            bool trim = false;
            string retval = string.Copy(str);
            while (context.TextExtents(retval).Width > pixels)
            {
                retval = retval.Remove(retval.Length - 1);
                trim = true;
            }
            if (trim)
            {
                retval = retval.Remove(retval.Length - 2);
                retval += "..";
            }
            return retval;
        }
    }
  }
