using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

using Cairo;
using Gdk;
using Gtk;

namespace LanviVel.IV
{
    /// <summary>
    /// Class to contain all items.
    /// </summary>
    public class Items
    {
        /// <summary>
        /// The mask indicating which pixels represent low-temperature data.
        /// </summary>
        public readonly Surface LtData;
        /// <summary>
        /// The mask indicating which pixels represent high-temperature data.
        /// </summary>
        public readonly Surface StData;
        /// <summary>
        /// The image of the VSP itself.
        /// </summary>
        public readonly Surface BG;
        /// <summary>
        /// The temperature represented by the VSP image.
        /// </summary>
        public readonly double TDegC;
        /// <summary>
        /// The width of the VSP image.
        /// </summary>
        public readonly int Width;
        /// <summary>
        /// The height of the VSP image.
        /// </summary>
        public readonly int Height;

        /// <summary>
        /// Creates a new instance of the Items class.
        /// </summary>
        /// <param name="lt_data">The mask indicating which pixels represent low-temperature data.</param>
        /// <param name="st_data">The mask indicating which pixels represent high-temperature data.</param>
        /// <param name="bg">The image of the VSP itself.</param>
        /// <param name="width">The width of the VSP image.</param>
        /// <param name="height">The height of the VSP image.</param>
        /// <param name="tdegc">The temperature represented by the VSP image.</param>
        public Items(Surface lt_data, Surface st_data, Surface bg, int width, int height, double tdegc)
        {
            LtData = lt_data;
            StData = st_data;
            BG = bg;
            Width = width;
            Height = height;
            TDegC = tdegc;
        }
    }

    /// <summary>
    /// Class to represent and draw a temperature scale given a specific colour scheme.
    /// </summary>
    public class TempScale
    {
        // Border in pixels between the colour indicator and the surface edge.
        private int _left_border = 15;
        private int _right_border = 50;
        private int _top_border = 35;
        private int _bottom_border;

        // The area where the temperature scale will/has been drawn.
        private DrawingArea _area;
        // The popped out temperature scale, if any.
        private DrawingArea _popped_area;
        private Range _range; // Range to be represented -- Max and Min.
        private ColourSchemes.ColourScheme _scheme; // Scheme to use on the colour scale.
        private Surface _bg_surface; // The drawing surface used to draw the scale's background, prior to drawing the indicator.
        private Dimension _last_dim; // Last dimensions of the scale.
        private List<Colour> _colours; // Colours having been created with the GenColours(scheme) method.
        private double _last_tdegC = Double.NaN; // Last temperature set to the scale.
        private bool _force_redraw; // Indicates that the scale should be redrawn at the start of the next redraw.

        /// <summary>
        /// Indicates whether the temperature scale has been popped out into a separate window.
        /// </summary>
        public bool PoppedOut { get { return _popped_area != null; } }

        /// <summary>
        /// Width in pixels of the area of the scale.
        /// </summary>
        public double Width
        {
            // Size always follows the popped-out area when one is set, otherwise the original
            // area.
            get { return PoppedOut ? _popped_area.Allocation.Width : _area.Allocation.Width; }
        }

        /// <summary>
        /// Height in pixels of the area of the scale.
        /// </summary>
        public double Height
        {
            get { return PoppedOut ? _popped_area.Allocation.Height : _area.Allocation.Height; }
        }

        /// <summary>
        /// Height in pixels of the actual colour scale itself.
        /// </summary>
        public double ScaleHeight
        {
            // With Height 300 and bottom_border 40, this gives 225. If it is zero or negative, no
            // colour rows are drawn.
            get { return Height - _top_border - _bottom_border; }
        }

        /// <summary>
        /// Width in pixels of the actual colour scale itself.
        /// </summary>
        public double ScaleWidth
        {
            // The colour block is drawn from _left_border to _left_border + ScaleWidth, so its
            // right edge sits at Width - 35. That leaves 35 pixels for ticks and labels.
            get { return Width - _right_border; }
        }

        /// <summary>
        /// Creates a new instance of the TempScale class.
        /// </summary>
        /// <param name="area">The area where the temperature scale will/has been drawn.</param>
        /// <param name="range">Range to be represented.</param>
        /// <param name="scheme">Scheme to use on the colour scale.</param>
        /// <param name="bottom_border">Border, which is expected to contain a text indication of the temperature, below the start of the colour scale itself.</param>
        public TempScale(DrawingArea area, Range range, ColourSchemes.ColourScheme scheme, int bottom_border)
        {
            _area = area;
            _range = range;
            _scheme = scheme;
            _colours = ColourSchemes.GenColours(scheme);
            _bottom_border = bottom_border;
            _last_tdegC = Double.NaN;
            _force_redraw = false;
        }

        /// <summary>
        /// Resets the state of the temperature scale.
        /// </summary>
        public void Reset()
        {
            // Reset returns drawing to the original area and clears the indicator. The cached
            // background is kept until Draw finds a different size or a Redraw request.
            if (PoppedOut)
            {
                PopIn();
            }
            _last_tdegC = Double.NaN;
        }

        /// <summary>
        /// Pops out the temperature scale into a separate drawing area.
        /// </summary>
        /// <param name="area">The new drawing area.</param>
        public void PopOut(DrawingArea area)
        {
            // Popping out or in does not request a redraw. The background is rebuilt on the next
            // Draw only if the new area's size differs from the last one.
            _popped_area = area;
        }

        /// <summary>
        /// Pops in the temperature scale from a separate drawing area.
        /// </summary>
        public void PopIn()
        {
            _popped_area = null;
        }

        /// <summary>
        /// Draws or redraws the temperature scale using the given temperature as an indicator.
        /// </summary>
        /// <param name="tdegC">The temperature as an indicator.</param>
        public void Draw(double tdegC)
        {
            _last_tdegC = tdegC;
            // While the area is hidden nothing is rebuilt, and a pending _force_redraw stays set
            // for a later call. The temperature is still recorded above, so UpdateArea shows the
            // latest value.
            if ((PoppedOut ? _popped_area : _area).Visible)
            {
                // The background is rebuilt only when Redraw was requested, on the first draw, or
                // when the area's size changed since the last build. At any other time the cached
                // _bg_surface is reused, and UpdateArea is what actually paints to the screen.
                if (_force_redraw || _last_dim == null || !_last_dim.Compare((int)Width, (int)Height))
                {
                    _force_redraw = false;
                    // The size is stored before building, so the next Draw at the same size skips
                    // the rebuild.
                    _last_dim = new Dimension((int)Width, (int)Height);
                    if (_bg_surface != null)
                        _bg_surface.Dispose();

                    // This context exists only to reach the window's surface. CreateSimilar then
                    // gives the off-screen background a format compatible with that window.
                    Context ccontext = CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
                    Surface target = ccontext.GetTarget();
                    ccontext.Dispose();
                    // New background surface for the drawing area (scaled as required)
                    _bg_surface = target.CreateSimilar(Content.ColorAlpha, (int)Width, (int)Height);
                    target.Dispose();
                    ccontext = new Context(_bg_surface);
                    DrawColourRange(ccontext);
                    ccontext.Dispose();
                }
            }
        }

        /// <summary>
        /// Forces a redraw of the temperature scale.
        /// </summary>
        public void Redraw()
        {
            // Only a flag is set here. The rebuild happens inside the next Draw call made while
            // the area is visible.
            _force_redraw = true;
        }

        /// <summary>
        /// Draws or redraws the temperature scale without any temperature indicator.
        /// </summary>
        public void Draw()
        {
            Draw(Double.NaN);
        }

        // Draws the colour range of the temperature scale in the given context.
        private void DrawColourRange(Context c)
        {
            // The new surface is cleared to black first, so the borders and label area have a
            // defined background.
            c.SetSourceRGB(0, 0, 0);
            c.Paint(); // Clear.
            c.LineWidth = 1;
            // Colours
            Range height_range = new Range(0, ScaleHeight); // Define a range from the ScaleHeight.
            // One horizontal line is stroked per pixel row, from the bottom row (_top_border +
            // ScaleHeight) up to but not including _top_border. With _top_border 35 and
            // ScaleHeight 100, i runs from 135 down to 36.
            for (double i = _top_border + ScaleHeight; i > _top_border; i--)
            {
                // Reversing i gives the bottom row position 0, the start of the colour range. In
                // the example above, row 135 gets 0 and row 36 gets 99, so colours rise up the
                // scale like the temperature markers.
                Colour col = ColourSchemes.GetColourFromRange(_colours, height_range, _top_border + ScaleHeight - i); // Use reversed 'i'
                c.SetSourceRGB(col.R, col.G, col.B);
                c.MoveTo(_left_border, i);
                c.LineTo(_left_border + ScaleWidth, i);
                c.Stroke();
            }
            // White
            c.SetSourceRGB(1, 1, 1);
            c.LineWidth = 1;
            // The outline is stroked after the colour rows so it lies on top of their ends.
            c.Rectangle(new Cairo.Rectangle(_left_border, _top_border, ScaleWidth, ScaleHeight));
            c.Stroke();
            // Markers
            for (int i = (int)_range.Min; i <= (int)_range.Max; i++)
            {
                // Casting Min and Max to int truncates toward zero, and markers fall only on
                // multiples of 5. A range of 20..80 gets 13 markers, 20 to 80. A range of
                // -2.5..7.5 loops over -2..7 and marks only 0 and 5.
                if (i % 5 == 0) // Wait for the given interval, then draw a marker.
                {
                    double p = _range.GetPositionInRange(i);
                    // p of 0 maps to the bottom of the scale and p of 1 to the top. With
                    // ScaleHeight 200 and p 0.25, y is _top_border + 150.
                    double y = _top_border + ScaleHeight * (1 - p);
                    double x = _left_border + ScaleWidth;
                    c.MoveTo(x, y);
                    c.LineTo(x - 5, y);
                    c.Stroke();
                    string text = String.Format("{0:N0}°C", i);
                    // Adding half the text height to y centres the label's baseline on the marker
                    // line.
                    c.MoveTo(x + 3, y + c.TextExtents(text).Height / 2);
                    c.ShowText(text);
                }
            }
        }

        /// <summary>
        /// Causes the background and required cross-hairs to update to the drawing area.
        /// </summary>
        public void UpdateArea()
        {
            if (_bg_surface != null)
            {
                Context c = CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
                // The cached background goes down first, so the arrow and cross-hair are drawn
                // over it on every update.
                c.SetSourceSurface(_bg_surface, 0, 0);
                c.Paint();
                // NaN means no indicator, either from Draw() or after Reset, so only the
                // background is shown.
                if (!Double.IsNaN(_last_tdegC))
                {
                    // Show current position
                    double fp, x, y;
                    fp = _range.GetPositionInRange(_last_tdegC);

                    // Arrow
                    c.SetSourceRGB(1, 1, 1);
                    c.LineWidth = 2;
                    c.LineCap = Cairo.LineCap.Round;
                    x = _left_border;
                    y = _top_border + ScaleHeight * (1 - fp);
                    // The arrow sits just left of the colour block with its tip at (x, y). Its two
                    // arms are 7 pixels up and down from the tip.
                    c.MoveTo(x - 7, y - 7);
                    c.LineTo(x, y);
                    c.LineTo(x - 7, y + 7);
                    c.ClosePath();
                    c.Fill();
                    // Colour range cross-hair
                    c.SetSourceRGB(0, 0, 0);
                    y = _top_border + ScaleHeight * (1 - fp);
                    c.MoveTo(x + 0, y);
                    c.LineTo(x + ScaleWidth, y);
                    c.Stroke();
                }
                c.GetTarget().Dispose();
                c.Dispose();
            }
        }
    }

    /// <summary>
    /// Class to detect triggers on rising and falling edges of data values.
    /// </summary>
    public class TriggerDetect
    {
        /// <summary>
        /// Enum to denote the type of edge to be detected.
        /// </summary>
        public enum EdgeType
        {
            /// <summary>
            /// Rising edge detector, based on crossing from low to high the trigger level.
            /// </summary>
            Rising,
            /// <summary>
            /// Falling edge detector, based on crossing from high to low the trigger level.
            /// </summary>
            Falling
        }

        // Type of edge to detect.
        private EdgeType _type;

        // Level of edge to detect.
        private double _level;

        // Previous value, used for comparison of crossing the level.
        private double _last_value;

        // Flag indicating whether the previous value is valid.
        private bool _last_value_valid = false;

        /// <summary>
        /// Constructor supplying the type of edge to detect and the trigger level.
        /// </summary>
        /// <param name="type">The type of edge to detect.</param>
        /// <param name="level">The trigger level.</param>
        public TriggerDetect(EdgeType type, double level)
        {
            _type = type;
            _level = level;
        }

        /// <summary>
        /// Resets this TriggerDetect instance to its default state.
        /// </summary>
        public void Reset()
        {
            // Type and level stay as given to the constructor. Only the history is discarded.
            _last_value_valid = false;
        }

        /// <summary>
        /// Gives the next value in the sequence to be examined for possible trigger.
        /// </summary>
        /// <param name="value">The next value to examine.</param>
        /// <returns>True if this new value causes a trigger; false otherwise.</returns>
        public bool NextValue(double value)
        {
            // A NaN sample neither triggers nor replaces the previous value. An edge that crosses
            // the level across a gap of NaN samples is still detected on the next real value.
            if (Double.IsNaN(value))
                return false; // Trigger cannot be determined. Do nothing.
            // Detect trigger if possible.
            bool result;
            // The first real value after construction or Reset never triggers, because there is
            // nothing yet to compare it with.
            if (_last_value_valid)
            {
                if (_type == EdgeType.Falling) // Detect falling edge.
                {
                    // A value exactly at the level counts as high for both edge types. With level
                    // 0, going from -0.1 to 0 triggers Rising, and going from 0 to -0.1 triggers
                    // Falling.
                    result = _last_value >= _level && value < _level;
                }
                else // Detect rising edge (default case).
                    result = _last_value < _level && value >= _level;
            }
            else
                result = false;
            // Set previous value for the next call, and return result.
            _last_value = value;
            _last_value_valid = true;
            return result;
        }
    }

    /// <summary>
    /// Options used by the instance of IVScopeGraph class.
    /// </summary>
    [Serializable]
    public class ScopeOptions
    {
        /// <summary>
        /// Indicates the current device to display.
        /// </summary>
        public DevicePos Device { get; set; }
        /// <summary>
        /// The time per division of the IVScopeGraph in milliseconds.
        /// This may result in multiple IV Sweeps begin displayed next to each other.
        /// </summary>
        public double TimePerDivMs { get; set; }
        /// <summary>
        /// The range of Vce to display.
        /// </summary>
        public Range VceRange { get; set; }
        /// <summary>
        /// The range of I to display.
        /// </summary>
        public Range IRange { get; set; }
        /// <summary>
        /// The range of T to display.
        /// </summary>
        public Range TRange { get; set; }
        /// <summary>
        /// The trigger source to base the triggering on.
        /// </summary>
        public TriggerSource TrigSource { get; set; }
        /// <summary>
        /// The trigger edge to detect.
        /// </summary>
        public TriggerDetect.EdgeType TrigEdge { get; set; }
        /// <summary>
        /// The trigger level for Vce to determine a trigger event (squarewave trigger only).
        /// </summary>
        public double VceTrigLevel { get; set; }
        /// <summary>
        /// The trigger level for I to determine a trigger event (squarewave only).
        /// </summary>
        public double ITrigLevel { get; set; }
        /// <summary>
        /// The source for the temperature, which can be the estimated or diode reading.
        /// </summary>
        public ScopeTempSource TSource { get; set; }
        /// <summary>
        /// Indicates whether to emulate the analogue outputs with an interpretation of the temperature, current, and Vce.
        /// </summary>
        public bool EmulateAouts { get; set; }

        /// <summary>
        /// These are the defaults. Keep this constructor public and parameterless if the type is
        /// rebuilt with XmlSerializer, which needs one.
        /// </summary>
        public ScopeOptions()
        {
            Device = DevicePos.Lower;
            TimePerDivMs = 20;
            VceRange = new Range(-3, 3);
            IRange = new Range(-1000, 1000);
            TRange = new Range(20, 80);
            TrigSource = TriggerSource.Vce;
            TrigEdge = TriggerDetect.EdgeType.Rising;
            VceTrigLevel = 0;
            ITrigLevel = 0;
            TSource = ScopeTempSource.Estimate;
            EmulateAouts = false;
        }
        public ScopeOptions(
            DevicePos device,
            double time_per_div_ms,
            Range vce_range,
            Range i_range,
            Range t_range,
            TriggerSource trig_source,
            TriggerDetect.EdgeType trig_edge,
            double vce_trig_level,
            double i_trig_level,
            ScopeTempSource t_source,
            bool emulate_aouts
            )
        {
            Device = device;
            TimePerDivMs = time_per_div_ms;
            VceRange = vce_range;
            IRange = i_range;
            TRange = t_range;
            TrigSource = trig_source;
            TrigEdge = trig_edge;
            VceTrigLevel = vce_trig_level;
            ITrigLevel = i_trig_level;
            TSource = t_source;
            EmulateAouts = emulate_aouts;
        }
    }

}
