using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Linq;
using Cairo;
using Gtk;

namespace LanviVel.IV
{
    [Serializable]
    public class ScatOptions
    {
        public ScatPersist Persist {
            get;
            set;
        }

        public ScatterOptions PlotOptions {
            get;
            set;
        }

        private ScatOptions() { }

        public ScatOptions(ScatPersist persist, ScatterOptions options)
        {
            this.Persist = persist;
            this.PlotOptions = options;
        }

        /// <summary>
        /// Persist is replaced, while PlotOptions is updated in place, so holders of PlotOptions
        /// see the new values. PlotOptions must not be null.
        /// </summary>
        public void Set(ScatOptions options)
        {
            Persist = options.Persist;
            PlotOptions.Set(options.PlotOptions);
        }
    }

    /// <summary>
    /// Base class for a layer to the ScatterDisplay.  The layer can draw with alpha as alpha prevents all layers
    /// from sharing the same color each time the plot is updated.  The layers also spawn new surfaces each time
    /// the plot changes dimensions.
    /// </summary>
    public abstract class ScatterLayer
    {
        /// <summary>
        /// Valid only during Draw; DrawDataPoint relies on it being set there.
        /// </summary>
        protected Context _context;

        private DrawingArea _area;
        private DrawingArea _popped_area;
        /// <summary>
        /// _prev_s holds the last returned frame and is the base of the next one; _curr_s is the
        /// scratch target.
        /// </summary>
        private Surface _prev_s;
        private Surface _curr_s;

        private double _alpha;
        private uint _alpha_interval;
        private double _alpha_adjust;

        private double _min_valid_i;

        private Range _range_i;
        private Range _range_vce;
        private Range _range_tref;

        protected Dimension _dimension;

        private int _draw_count = 0;

        private List<Colour> _colours;

        public bool PoppedOut
        {
            get { return _popped_area != null; }
        }

        protected ScatterLayer(DrawingArea area, double min_valid_i, 
            double alpha, uint alpha_interval,
            Dimension dimension,
            Range range_i,
            Range range_vce,
            Range range_tref,
            List<Colour> colours)
        {
            _area = area;
            _alpha = alpha;
            _alpha_interval = alpha_interval;
            _range_i = range_i;
            _range_vce = range_vce;
            _range_tref = range_tref;
            _dimension = dimension; 
            _curr_s = CreateSurface(dimension);
            _prev_s = CreateSurface(dimension);
            _colours = colours;
            _alpha_adjust = 1.0;
            _min_valid_i = min_valid_i;
        }

        public void Dispose()
        {
            _curr_s.Dispose();
            _prev_s.Dispose();
        }

        /// <summary>
        /// Pop out by substituting the parent's drawing area surface for the pop out's drawing area surface.
        /// </summary>
        /// <param name="area">The pop area's drawing area.</param>
        public void PopOut(DrawingArea area)
        {
            // Existing surfaces are kept. Only surfaces created afterwards, on the next resize,
            // come from the pop-out window.
            _popped_area = area;
        }

        /// <summary>
        /// Pop in by removing the pop out's drawing area surface and replacing it with the parent's.
        /// </summary>
        public void PopIn()
        {
            _popped_area = null;
        }

        private Surface CreateSurface(Dimension dimension)
        {
            // The chosen widget must already be realized, since its GdkWindow supplies the
            // compatible surface.
            Context ctx = Gdk.CairoHelper.Create((_popped_area != null) ? _popped_area.GdkWindow : _area.GdkWindow);
            Surface target = ctx.GetTarget();
            ctx.Dispose();
            // Surfaces carry alpha so that undrawn areas stay transparent when composited over the
            // background.
            Surface s = target.CreateSimilar(Content.ColorAlpha, dimension.Width, dimension.Height);
            target.Dispose();
            return s;
        }

        public void SetMinValidI(double min_valid_i)
        {
            _min_valid_i = min_valid_i;
        }

        public void AlphaAdjust(double factor)
        {
            // Scales the fade interval: an interval of 10 with factor 0.5 fades every 5th frame.
            _alpha_adjust = factor;
        }

        public void SetAlpha(double alpha, uint alpha_interval)
        {
            _alpha = alpha;
            _alpha_interval = alpha_interval;
            // Restarts the fade countdown so the new interval applies from this frame.
            _draw_count = 0;
        }

        public void Clear()
        {
            // Only _prev_s is cleared, because it is the frame the next Draw builds on.
            _context = new Context(_prev_s);
            _context.SetSourceRGBA(0.0, 0.0, 0.0, 0.0);
            _context.Operator = Operator.Source;
            _context.Paint();
            _context.Dispose();
        }
        
        /// <summary>
        /// Draws data points with respect to under-plotted data.
        /// </summary>
        public Surface Draw(List<(Point, double)> points, Dimension dimension)
        {
            Surface temp;

            bool dimension_change = dimension != _dimension;

            if (dimension_change) {
                _curr_s.Dispose();
                _curr_s = CreateSurface(dimension);
            }

            // Adjust the alpha value according to the passage of time
            _draw_count++;
            // With an interval of 0, every frame fades.
            bool draw_with_alpha = _draw_count >= _alpha_interval * _alpha_adjust;

            // With neither a fade nor a resize, this swap and the swap at the end cancel out. New
            // points then go straight onto the previous frame without copying it.
            if (!dimension_change && !draw_with_alpha) {
                // Swap surfaces
                temp = _prev_s;
                _prev_s = _curr_s;
                _curr_s = temp;

                // Allocate the context
                _context = new Context(_curr_s);
                _context.Antialias = Antialias.Subpixel;
                _context.LineCap = LineCap.Round;
            }
            else {
                // Allocate the context
                _context = new Context(_curr_s);
                _context.Antialias = Antialias.Subpixel;
                _context.LineCap = LineCap.Round;

                // Clear the current surface
                _context.Save();
                _context.SetSourceRGBA(0.0, 0.0, 0.0, 0.0);
                _context.Operator = Operator.Source;
                _context.Paint();
                _context.Restore();

                // Save and scale the context
                _context.Save();

                if (dimension_change) {
                    // For example, a width change from 400 to 600 gives x_scale 1.5, stretching
                    // the old image over the new area.
                    double x_scale = (double)dimension.Width / (double)_dimension.Width;
                    double y_scale = (double)dimension.Height / (double)_dimension.Height;
                    // Updated before OnDimensionChange so that overrides see the new size.
                    _dimension = dimension;
                    _context.Scale(x_scale, y_scale);
                    OnDimensionChange();
                }

                // Draw previous surface
                _context.SetSourceSurface(_prev_s, 0, 0);
                // Fading is done by painting the old frame at reduced alpha. The countdown
                // restarts only here.
                if (draw_with_alpha) {
                    _context.PaintWithAlpha(_alpha);
                    _draw_count = 0;
                }
                else {
                    _context.Paint();
                }

                // The old surface is replaced only after it has been painted from. The new blank
                // one becomes the scratch surface after the final swap.
                if(dimension_change) {
                    _prev_s.Dispose();
                    _prev_s = CreateSurface(dimension);
                }

                // Removing the scale makes new points use the new size's coordinates.
                _context.Restore();
            }

            foreach ((Point, double) p in points) {
                Point point = p.Item1;
                double tdegc = p.Item2;

                if (
                    (point.IFlags & 4) == 0 &&
                    !double.IsNaN(point.I) && 
                    !double.IsNaN(point.V) &&
                    _range_i.Contains(point.I) && 
                    _range_vce.Contains(point.V) &&
                    point.I > _min_valid_i) 
                {
                    // The second tuple item is the temperature, coloured by its position in the
                    // reference temperature range.
                    Colour colour = ColourSchemes.GetColourFromRange(_colours, _range_tref, tdegc);
                    // Screen y grows downwards, so the current axis is flipped: position 0.25 at
                    // height 400 gives y = 300.
                    double y = (1 - _range_i.GetPositionInRange(point.I)) * dimension.Height;
                    double v = _range_vce.GetPositionInRange(point.V) * dimension.Width;
                    DrawDataPoint(v, y, colour);
                }
            }

            // Swap surfaces
            temp = _prev_s;
            _prev_s = _curr_s;
            _curr_s = temp;

            _context.Dispose();

            // The layer keeps ownership of this surface and builds the next frame on it, so
            // callers must not dispose it.
            return _prev_s;
        }

        public abstract void DrawDataPoint(double x, double y, Colour c);
        protected virtual void OnDimensionChange() { }
    }

    public class LTScatterLayer : ScatterLayer
    {
        public LTScatterLayer(DrawingArea area, double min_valid_i, double alpha, uint alpha_interval, Dimension dimension, Range range_i, Range range_vce, Range range_tref, List<Colour> colours) : base(area, min_valid_i, alpha, alpha_interval, dimension, range_i, range_vce, range_tref, colours)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void DrawDataPoint(double x, double y, Colour c)
        {
            // A zero-length stroke with round caps draws a dot whose diameter is the line width,
            // here 4.
            _context.SetSourceRGB(c.R, c.G, c.B);
            _context.LineWidth = 4;
            _context.LineCap = LineCap.Round;
            _context.MoveTo(x, y);
            _context.LineTo(x, y);
            _context.Stroke();
        }
    }

    public class STScatterLayer : ScatterLayer
    {
        private int _dot_outer_diam;
        private int _dot_inner_diam;

        public STScatterLayer(DrawingArea area, double min_valid_i, double alpha, uint alpha_interval, Dimension dimension, Range range_i, Range range_vce, Range range_tref, List<Colour> colours) : base(area, min_valid_i, alpha, alpha_interval, dimension, range_i, range_vce, range_tref, colours)
        {
            CalcDotDiams(dimension.Width);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void DrawDataPoint(double x, double y, Colour c)
        {
            // First draw a black dot to under-plot neighboring colors
            _context.SetSourceRGB(0.0, 0.0, 0.0);
            _context.LineWidth = _dot_outer_diam;
            _context.LineCap = LineCap.Round;
            _context.MoveTo(x, y);
            _context.LineTo(x, y);
            _context.Stroke();

            // Next draw the color dot over the black one
            _context.LineWidth = _dot_inner_diam;
            _context.SetSourceRGB(c.R, c.G, c.B);
            _context.MoveTo(x, y);
            _context.LineTo(x, y);
            _context.Stroke();
        }

        protected override void OnDimensionChange()
        {
            CalcDotDiams(_dimension.Width);
        }

        /// <summary>
        /// For example, width 1200 gives outer 9 and inner 9 * 6 / 7 = 7 with integer division.
        /// Widths below about 934 give the minimum of 7 and inner 6, leaving a 0.5 px black rim.
        /// </summary>
        private void CalcDotDiams(double width)
        {
            // outer diam should be at least 7 px wide
            _dot_outer_diam = (int)(width * 0.0075);
            if (_dot_outer_diam < 7) {
                _dot_outer_diam = 7;
            }

            _dot_inner_diam = _dot_outer_diam * 6 / 7;
        }
    }

    /// <summary>
    /// Handles compositing scatter plot data with regards to both long term and short term alpha buffers.
    /// </summary>
    public class ScatterDisplay
    {
        private DrawingArea _area;
        private DrawingArea _popped_area;
        private ScatterLayer _lt_layer;
        private ScatterLayer _st_layer;
        /// <summary>
        /// Incremented on every Draw, and read and reset through FrameCount without the queue lock.
        /// </summary>
        public uint _frame_count;
        private double _last_tdegc;
        private FirstOrderFilter _tfilter;
        private Stopwatch _last_tdegc_sw;

        private Range _range_i;
        private Range _range_vce;
        private Range _range_tref;

        private Dimension _last_bg_dimension;
        private Surface _prev_bg;

        private List<(Point, double)> _data_points;    // List of queued points
        private object _dataq_lock;         // Lock to prevent modification of the data queue while in use

        public bool PoppedOut
        {
            get { return _popped_area != null; }
        }

        public ScatterDisplay(DrawingArea area, 
            int height, int width, 
            Range range_i,
            double min_valid_i,
            Range range_vce,
            Range range_tref,
            double lt_alpha,
            uint lt_alpha_cycles,
            double st_alpha,
            uint st_alpha_cycles,
            List<Colour> colours)
        {
            _area = area;
            _range_i = range_i;
            _range_vce = range_vce;

            Dimension dimension = new Dimension(width, height);
            _range_tref = range_tref;

            // Create short term and long term layers
            _lt_layer = new LTScatterLayer(_area, min_valid_i, lt_alpha, lt_alpha_cycles, dimension, _range_i, _range_vce, _range_tref, colours);
            _st_layer = new STScatterLayer(_area, min_valid_i, st_alpha, st_alpha_cycles, dimension, _range_i, _range_vce, _range_tref, colours);

            // Reset frame count
            _frame_count = 0;

            // Initialize list of points
            _data_points = new List<(Point, double)>();
            _prev_bg = null;

            // Lock for modifying the list of points
            _dataq_lock = new object();

            // NaN means no temperature is available; it stays NaN until the first frame that has
            // points.
            _last_tdegc = double.NaN;
            _last_tdegc_sw = new Stopwatch();
            _last_tdegc_sw.Stop();
            _tfilter = new FirstOrderFilter(0.0, 0.05);
        }

        public void Dispose()
        {
            if (_prev_bg != null) {
                _prev_bg.Dispose();
            }
            _lt_layer.Dispose();
            _st_layer.Dispose();
        }

        /// <summary>
        /// Pop out the scatter plot.
        /// </summary>
        /// <param name="area">The pop out's Gtk.DrawingArea.</param>
        public void PopOut(DrawingArea area)
        {
            _popped_area = area;
            _lt_layer.PopOut(area);
            _st_layer.PopOut(area);
        }

        /// <summary>
        /// Pop in the scatter plot, i.e. return back to parent.
        /// </summary>
        public void PopIn()
        {
            _popped_area = null;
            _lt_layer.PopIn();
            _st_layer.PopIn();
        }

        /// <summary>
        /// Sets alpha and alpha cycles to change blending level.
        /// </summary>
        public void SetAlpha(double lt_alpha, uint lt_alpha_cycles, double st_alpha, uint st_alpha_cycles)
        {
            _lt_layer.SetAlpha(lt_alpha, lt_alpha_cycles);
            _st_layer.SetAlpha(st_alpha, st_alpha_cycles);
        }

        /// <summary>
        /// May be called from another thread; the lock only guards against the list swap in Draw.
        /// </summary>
        public void QueueSample(Point point, double t)
        {
            lock(_dataq_lock) {
                _data_points.Add((point, t));
            }
        }

        public void SetMinValidI(double min_valid_i)
        {
            _st_layer.SetMinValidI(min_valid_i);
            _lt_layer.SetMinValidI(min_valid_i);
        }

        public void AdjustForFrameRate(double adjust)
        {
            // A larger factor lengthens the interval between fades on both layers.
            _st_layer.AlphaAdjust(adjust);
            _lt_layer.AlphaAdjust(adjust);
        }

        /// <summary>
        /// Gets the current frame count, optionally resetting the count.
        /// </summary>
        /// <param name="reset">If true, the frame counter is reset.</param>
        /// <returns>The frame count.</returns>
        public uint FrameCount(bool reset)
        {
            uint count = _frame_count;

            if(reset) {
                _frame_count = 0;
            }

            return count;
        }

        public void Clear()
        {
            _lt_layer.Clear();
            _st_layer.Clear();
        }

        /// <summary>
        /// Draws the scatter layers and composites them together before returning the surface to the caller.
        /// </summary>
        /// <param name="dimension">Current drawing surface's dimension.</param>
        /// <returns>The composition of all the scatter plot layers.</returns>
        public Items Draw(Dimension dimension)
        {
            List<(Point, double)> points;

            // The queued list is taken whole and replaced, so the lock is held only briefly.
            // Samples queued while drawing go to the next frame.
            lock (_dataq_lock) {
                points = _data_points;

                // Allocate a new list and give its ownership to the current list
                _data_points = new List<(Point, double)>();
            }

            // Only draw the background surface when the plot changes dimension
            if(_prev_bg == null || _last_bg_dimension != dimension) {
                if(_prev_bg != null) {
                    _prev_bg.Dispose();
                }
                _prev_bg = DrawBG(dimension);
                _last_bg_dimension = dimension;
            }

            Surface lt_surface = _lt_layer.Draw(points, dimension);
            // Both layers draw the same list and do not change it.
            Surface st_surface = _st_layer.Draw(points, dimension);
            _frame_count++;

            if (points.Count > 0) {
                // The temperature comes from the last point of the frame, passed through _tfilter.
                _last_tdegc = _tfilter.Update(points.Last().Item2);
                _last_tdegc_sw.Restart();
            }
            else if(_last_tdegc_sw.ElapsedMilliseconds > 2000) {
                // After 2 s without points the temperature reads NaN, while _tfilter keeps its
                // state.
                _last_tdegc = double.NaN;
            }

            // These surfaces remain owned by the layers and this display, which reuse or dispose
            // them, so callers must not dispose them.
            return new Items(lt_surface, st_surface, _prev_bg, dimension.Width, dimension.Height, _last_tdegc);
        }

        public Surface DrawBG(Dimension dimension)
        {
            Surface s = CreateSurface(dimension);
            Context ctx = new Context(s);
            ctx.SetSourceRGBA(0.0, 0.0, 0.0, 1.0);
            ctx.Paint();
            ctx.Dispose();

            return s;
        }

        private Surface CreateSurface(Dimension dimension)
        {
            Context ctx = Gdk.CairoHelper.Create((_popped_area != null) ? _popped_area.GdkWindow : _area.GdkWindow);
            Surface target = ctx.GetTarget();
            ctx.Dispose();
            Surface s = target.CreateSimilar(Content.ColorAlpha, dimension.Width, dimension.Height);
            target.Dispose();
            return s;
        }
    }
}
