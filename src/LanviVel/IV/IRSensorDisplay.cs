/*
 * Draws a thermal view of twelve power devices over a scaled board image. Each device is a
 * rectangle filled with a colour taken from its temperature, with its label and its smoothed
 * reading written inside. QueueData corrects each raw reading for emissivity, filters it and
 * stores it. Draw clears the transparent foreground surface and repaints it from those stored
 * values; when the drawing area's size changes, it first rebuilds both surfaces and the
 * background. Update then composites the background and foreground onto the window. Nothing is
 * drawn until Start has been called, and PopOut and PopIn move all drawing and sizing between the
 * original area and a second one.
 */
using System;
using System.Collections.Generic;

namespace LanviVel.IV
{
    using Cairo;
    using Gtk;
    using Gdk;

    /// <summary>
    /// A pixel size with value equality. Equals, == and != all compare Width and Height, so two
    /// separately built instances of the same size are equal. Draw relies on this to notice when
    /// the area has been resized.
    /// </summary>
    public class Dimension : IEquatable<Dimension>
    {
        public readonly int Width;
        public readonly int Height;

        public Dimension(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void Print(string prepend)
        {
            Console.WriteLine(prepend + " Width = " + Width.ToString() + " Height = " + Height.ToString());
        }

        public bool Equals(Dimension other)
        {
            if (other == null) return false;
            return (this.Width == other.Width && this.Height == other.Height);
        }

        public bool Compare(int width, int height)
        {
            return Width == width && Height == height;
        }

        // Override the Object.Equals(object o) method:
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            Dimension objAsDim = obj as Dimension;
            if (objAsDim == null)
                return false;
            else
                return Equals(objAsDim);
        }

        // Override the Object.GetHashCode() method:
        public override int GetHashCode()
        {
            // Equal sizes always give equal hashes. Swapped sizes share a hash: 3x4 and 4x3 both
            // give 12 + 3 + 4 = 19. This is allowed, because only equal objects are required to
            // share a hash.
            return Width * Height + Width + Height;
        }

        /// <summary>
        /// Casting to object makes the null tests compare references. Writing dim1 == null here
        /// would call this operator again and recurse without end.
        /// </summary>
        public static bool operator ==(Dimension dim1, Dimension dim2)
        {
            // If either is null, they are equal only if both are.
            if (((object)dim1 == null) || ((object)dim2 == null))
                return Object.Equals(dim1, dim2);


            return dim1.Equals(dim2);
        }

        public static bool operator !=(Dimension dim1, Dimension dim2)
        {
            // If either is null, they differ unless both are.
            if (((object)dim1 == null) || ((object)dim2 == null))
                return !Object.Equals(dim1, dim2);


            return !dim1.Equals(dim2);
        }
    }

    /// <summary>
    /// Holds the temperature range in °C that DrawDevice maps onto the colour scale. The default
    /// range is 20 to 80.
    /// </summary>
    [Serializable]
    public class IRSensorOptions
    {
        public Range TRange
        {
            get;
            set;
        }

        public IRSensorOptions()
        {
            TRange = new Range(20, 80);
        }

        public IRSensorOptions(Range t_range)
        {
            this.TRange = t_range;
        }
    }

    /// <summary>
    /// Exponential smoothing. Each Update moves the stored value a fraction alpha of the way toward
    /// the new input and returns the result. DrawnDevice uses an initial value of 0 and alpha 0.05.
    /// A steady input of 50 then gives 2.5, then 4.875, and after n calls 50·(1 − 0.95ⁿ), passing
    /// 95% of the input at about the 59th call.
    /// </summary>
    public class FirstOrderFilter
    {
        public FirstOrderFilter(double init_value, double alpha)
        {
            _alpha = alpha;
            _value = init_value;
        }
        public double Update(double value)
        {
            _value += (value - _value) * _alpha;
            return _value;
        }

        double _alpha;
        double _value;
    }

    /// <summary>
    /// One device's placement on the background image. Positions and sizes are stored as fractions
    /// of the image size, and SetImageDimension turns them into pixels. Type decides which of the
    /// two width/height fraction pairs is used. Each instance owns the filter that smooths its
    /// readings and the emissivity used to correct them.
    /// </summary>
    public class DrawnDevice
    {
        public readonly string Name;
        public readonly string Label;
        public readonly Device Device;
        public readonly DeviceType Type;
        public double OriginX
        {
            get;
            private set;
        }
        public double OriginY
        {
            get;
            private set;
        }
        public double Width
        {
            get;
            private set;
        }
        public double Height
        {
            get;
            private set;
        }
        public readonly double Emissivity;

        public Cairo.Rectangle Rectangle
        {
            get;
            private set;
        }

        private double _igbt_width_perc;
        private double _igbt_height_perc;
        private double _diode_width_perc;
        private double _diode_height_perc;

        private double _origin_x_perc;
        private double _origin_y_perc;

        public readonly FirstOrderFilter Filter;

        /// <summary>
        /// Leaves OriginX, OriginY, Width, Height and Rectangle at their defaults until
        /// SetImageDimension is called.
        /// </summary>
        public DrawnDevice(string name, string label, Device device, DeviceType type,
                            double origin_x_perc, double origin_y_perc,
                            double igbt_width_perc, double igbt_height_perc,
                            double diode_width_perc, double diode_height_perc,
                            double emissivity)
        {
            Name = name;
            Label = label;
            Device = device;
            Type = type;
            Emissivity = emissivity;

            _origin_x_perc = origin_x_perc;
            _origin_y_perc = origin_y_perc;

            _igbt_width_perc = igbt_width_perc;
            _igbt_height_perc = igbt_height_perc;
            _diode_width_perc = diode_width_perc;
            _diode_height_perc = diode_height_perc;

            Filter = new FirstOrderFilter(0, 0.05);
        }

        public DrawnDevice(string name, string label, Device device, DeviceType type,
                            double origin_x_perc, double origin_y_perc,
                            Dimension image_dim,
                            double igbt_width_perc, double igbt_height_perc,
                            double diode_width_perc, double diode_height_perc,
                            double emissivity)
        {
            Name = name;
            Label = label;
            Device = device;
            Type = type;
            Emissivity = emissivity;

            _origin_x_perc = origin_x_perc;
            _origin_y_perc = origin_y_perc;

            _igbt_width_perc = igbt_width_perc;
            _igbt_height_perc = igbt_height_perc;
            _diode_width_perc = diode_width_perc;
            _diode_height_perc = diode_height_perc;
            SetImageDimension(image_dim);

            Filter = new FirstOrderFilter(0, 0.05);
        }

        /// <summary>
        /// Converts the stored fractions to pixels for an image of the given size. For an 800x600
        /// image, origin fractions 0.232 and 0.319 give (185.6, 191.4). A diode with fractions
        /// 0.074 and 0.126 is then 59.2 wide and 75.6 high. It must be called again whenever the
        /// drawn image size changes, otherwise the rectangles keep their old placement.
        /// </summary>
        public void SetImageDimension(Dimension dim)
        {
            OriginX = dim.Width * _origin_x_perc;
            OriginY = dim.Height * _origin_y_perc;
            if (Type == DeviceType.Diode)
            {
                Width = _diode_width_perc * dim.Width;
                Height = _diode_height_perc * dim.Height;
            }
            else
            {
                Width = _igbt_width_perc * dim.Width;
                Height = _igbt_height_perc * dim.Height;
            }
            Rectangle = new Cairo.Rectangle(OriginX, OriginY, Width, Height);
        }
    }

    public class IRSensorDisplay
    {
        DrawingArea _area;
        DrawingArea _popped_area;
        Surface _fg_surface;
        Surface _bg_surface;
        IRSensorOptions _options;
        List<IV.Colour> _colours;
        double[] _last_temps;
        Dimension _dimension;
        bool _started;
        /// <summary>
        /// Draw reads _last_temps by (int)d.Device, while QueueData writes by list position. Each
        /// device's index in this list must therefore equal its Device value.
        /// </summary>
        readonly List<DrawnDevice> _devices;
        public bool PoppedOut { get { return _popped_area != null; } }

        /// <summary>
        /// Box sizes as fractions of the scaled image. _diode_width_perc also sets the text width
        /// target in CalibrateFontSize.
        /// </summary>
        const double _igbt_height_perc = 0.244;
        const double _igbt_width_perc = 0.075;
        const double _diode_height_perc = 0.126;
        const double _diode_width_perc = 0.074;
        /// <summary>
        /// Set by CalibrateFontSize whenever the background is redrawn, and used by every
        /// DrawDevice call.
        /// </summary>
        double _font_size;

        /// <summary>
        /// Allocation of whichever area is currently being drawn to, so sizes follow a pop-out.
        /// </summary>
        public double Width
        {
            get { return PoppedOut ? _popped_area.Allocation.Width : _area.Allocation.Width; }
        }
        public double Height
        {
            get { return PoppedOut ? _popped_area.Allocation.Height : _area.Allocation.Height; }
        }

        public IRSensorDisplay(DrawingArea area, IRSensorOptions options)
        {
            _area = area;
            _options = options;
            // Records the starting size so that Draw can compare later allocations against it.
            _dimension = new Dimension((int)Width, (int)Height);
            _colours = ColourSchemes.GenColours(ColourSchemes.ColourScheme.Jet);
            // One slot per Device value, holding the latest filtered temperature. All slots start
            // at 0.
            _last_temps = new double[(int)Device.Num_Devices];

            // Each entry gives the name, label, device, type, origin fractions, the shared size
            // fractions and the device's emissivity.
            _devices = new List<DrawnDevice>
            {
                new DrawnDevice("Lower Diode 1",    "DIODE 1",  Device.Lower_Diode_1, DeviceType.Diode, 0.232, 0.319,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.84),
                new DrawnDevice("Lower Diode 2",    "DIODE 2",  Device.Lower_Diode_2, DeviceType.Diode, 0.310, 0.319,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.84),
                new DrawnDevice("Lower Diode 3",    "DIODE 3",  Device.Lower_Diode_3, DeviceType.Diode, 0.388, 0.552,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.85),
                new DrawnDevice("Lower IGBT 1",     "IGBT 1",   Device.Lower_IGBT_1,  DeviceType.IGBT, 0.388, 0.303,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.84),
                new DrawnDevice("Lower IGBT 2",     "IGBT 2",   Device.Lower_IGBT_2,  DeviceType.IGBT, 0.230, 0.471,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.83),
                new DrawnDevice("Lower IGBT 3",     "IGBT 3",   Device.Lower_IGBT_3,  DeviceType.IGBT, 0.309, 0.471,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.83),
                new DrawnDevice("Upper Diode 1",    "DIODE 1",  Device.Upper_Diode_1, DeviceType.Diode, 0.534, 0.313,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.83),
                new DrawnDevice("Upper Diode 2",    "DIODE 2",  Device.Upper_Diode_2, DeviceType.Diode, 0.615, 0.578,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.85),
                new DrawnDevice("Upper Diode 3",    "DIODE 3",  Device.Upper_Diode_3, DeviceType.Diode, 0.696, 0.579,         _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.8),
                new DrawnDevice("Upper IGBT 1",     "IGBT 1",   Device.Upper_IGBT_1,  DeviceType.IGBT, 0.615, 0.313,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.84),
                new DrawnDevice("Upper IGBT 2",     "IGBT 2",   Device.Upper_IGBT_2,  DeviceType.IGBT, 0.695, 0.313,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.79),
                new DrawnDevice("Upper IGBT 3",     "IGBT 3",   Device.Upper_IGBT_3,  DeviceType.IGBT, 0.534, 0.464,          _igbt_width_perc, _igbt_height_perc, _diode_width_perc, _diode_height_perc, 0.84)
            };
        }

        /// <summary>
        /// Drawing and sizing switch to the new area. The surfaces are not rebuilt here; Draw
        /// rebuilds them on its next call only if the new area's size differs.
        /// </summary>
        public void PopOut(DrawingArea area)
        {
            _popped_area = area;
        }

        public void PopIn()
        {
            _popped_area = null;
        }

        public void SetTRange(double min, double max)
        {
            // Rejects empty or inverted ranges so that Extent stays positive for colour mapping.
            // The options' Range is changed in place, so any holder of that Range sees the new
            // bounds.
            if (min >= max) return;

            _options.TRange.Set(min, max);
        }

        /// <summary>
        /// Draw, DrawBG and Update all return early until this has been called.
        /// </summary>
        public void Start()
        {
            _started = true;
        }

        /// <summary>
        /// Solves T⁴ = e·Tobj⁴ + (1 − e)·Tpcb⁴ for Tobj, with t_degc in °C and t_pcb already in
        /// kelvin. Example: 50 °C read with e = 0.84 and t_pcb = 298.15 K. Then 323.15⁴ −
        /// 0.16·298.15⁴ ≈ 9.64e9, divided by 0.84 gives ≈ 1.148e10, whose fourth root is ≈ 327.3 K,
        /// so about 54.2 °C. If the reading's fourth power is below (1 − e)·t_pcb⁴, the root is
        /// taken of a negative number and the result is NaN.
        /// </summary>
        private double CorrectTemp(double t_degc, double t_pcb, double esi)
        {
            double tell, t_pcb_2, tmsm, tsen, tsenp;
            tell = t_degc + 273.15;
            t_pcb_2 = t_pcb * t_pcb;
            tmsm = (tell * tell * tell * tell) - ((1f - esi) * (t_pcb_2 * t_pcb_2));
            tsen = Math.Sqrt(Math.Sqrt(tmsm / esi));
            tsenp = tsen - 273.15;

            return tsenp;
        }

        /// <summary>
        /// Thermocouple 1 in kelvin, used as the reference temperature in every CorrectTemp call.
        /// </summary>
        double _last_thermo0_kelv;
        /// <summary>
        /// Each raw reading is corrected for its device's emissivity against thermocouple 1, then
        /// passes through its device's filter, and the smoothed value is what gets drawn.
        /// Smoothing is per call, not per unit of time, so the display lag depends on how often
        /// this is called.
        /// </summary>
        public void QueueData(SCPI.TJBIRTempsRequestResult rr)
        {
            // Converted once here because CorrectTemp expects its reference in kelvin.
            _last_thermo0_kelv = rr.Thermocouple1DegC + 273.15;
            // Slot i takes device i of the list, and the fields of rr are mapped by hand.
            // Reordering _devices means changing these lines too.
            _last_temps[0] = _devices[0].Filter.Update(CorrectTemp(rr.LowerDiode1DegC, _last_thermo0_kelv, _devices[0].Emissivity));
            _last_temps[1] = _devices[1].Filter.Update(CorrectTemp(rr.LowerDiode2DegC, _last_thermo0_kelv, _devices[1].Emissivity));
            _last_temps[2] = _devices[2].Filter.Update(CorrectTemp(rr.LowerDiode3DegC, _last_thermo0_kelv, _devices[2].Emissivity));
            _last_temps[3] = _devices[3].Filter.Update(CorrectTemp(rr.LowerIGBT1DegC, _last_thermo0_kelv, _devices[3].Emissivity));
            _last_temps[4] = _devices[4].Filter.Update(CorrectTemp(rr.LowerIGBT2DegC, _last_thermo0_kelv, _devices[4].Emissivity));
            _last_temps[5] = _devices[5].Filter.Update(CorrectTemp(rr.LowerIGBT3DegC, _last_thermo0_kelv, _devices[5].Emissivity));
            _last_temps[6] = _devices[6].Filter.Update(CorrectTemp(rr.UpperDiode1DegC, _last_thermo0_kelv, _devices[6].Emissivity));
            _last_temps[7] = _devices[7].Filter.Update(CorrectTemp(rr.UpperDiode2DegC, _last_thermo0_kelv, _devices[7].Emissivity));
            _last_temps[8] = _devices[8].Filter.Update(CorrectTemp(rr.UpperDiode3DegC, _last_thermo0_kelv, _devices[8].Emissivity));
            _last_temps[9] = _devices[9].Filter.Update(CorrectTemp(rr.UpperIGBT1DegC, _last_thermo0_kelv, _devices[9].Emissivity));
            _last_temps[10] = _devices[10].Filter.Update(CorrectTemp(rr.UpperIGBT2DegC, _last_thermo0_kelv, _devices[10].Emissivity));
            _last_temps[11] = _devices[11].Filter.Update(CorrectTemp(rr.UpperIGBT3DegC, _last_thermo0_kelv, _devices[11].Emissivity));
        }

        /// <summary>
        /// Builds an offscreen surface compatible with the current area's window. ColorAlpha lets
        /// the foreground stay transparent where no device is drawn, so the background shows
        /// through in Update.
        /// </summary>
        private Surface CreateSurface(int width, int height)
        {
            using (Context c = Gdk.CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow))
            using (Surface surface = c.GetTarget())
                return surface.CreateSimilar(Content.ColorAlpha, width, height);
        }

        public void Draw()
        {
            DrawingArea area = PoppedOut ? _popped_area : _area;
            if (!_started) return;
            if (!area.IsDrawable) return;
            // Both surfaces are created on the first call that gets past the started and drawable
            // checks.
            if (_bg_surface == null)
            {
                _bg_surface = CreateSurface((int)Width, (int)Height);
                _fg_surface = CreateSurface((int)Width, (int)Height);
            }

            // Test dimension change
            Dimension dim = new Dimension((int)this.Width, (int)this.Height);
            // Compares by value through the overloaded !=. On a size change both surfaces are
            // replaced, and DrawBG repaints the background, repositions every device and
            // recalibrates the font. All of this must happen before the devices are drawn below.
            if (_dimension != dim)
            {
                Console.WriteLine("Scope: dimension changed");
                _bg_surface.Dispose();
                _bg_surface = CreateSurface((int)Width, (int)Height);
                _fg_surface.Dispose();
                _fg_surface = CreateSurface((int)Width, (int)Height);

                DrawBG();
                _dimension = dim;
            }

            Context c = new Context(_fg_surface);
            c.SetSourceRGBA(0, 0, 0, 0);
            // Operator.Source replaces pixels instead of blending, so painting fully transparent
            // black erases the previous frame's rectangles. With the default Over operator the
            // paint would leave them in place.
            c.Operator = Operator.Source;
            c.Paint();

            foreach (DrawnDevice d in _devices)
            {
                DrawDevice(c, d, _last_temps[(int)d.Device]);
            }

            c.Dispose();
        }

        /// <summary>
        /// Steps the font size down from 50 in 0.1 increments until the bold text "DIODE 1" fits
        /// within 90% of a diode box width. For an 800-pixel image the box is 59.2 wide, so the
        /// text must measure 53.28 or less. The loop runs at least once, so the result is at most
        /// 49.9.
        /// </summary>
        private void CalibrateFontSize(double image_width)
        {
            double expected_width = image_width * _diode_width_perc;

            Context c = new Context(_fg_surface);
            c.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);

            _font_size = 50;
            TextExtents te;
            do
            {
                _font_size -= 0.1;
                c.SetFontSize(_font_size);
                te = c.TextExtents("DIODE 1");
            } while (te.Width > (expected_width * 0.9));
            Console.WriteLine("Calibrated font size to " + _font_size.ToString());

            c.Dispose();
        }

        private void DrawDevice(Context c, DrawnDevice dev, double t_degc)
        {
            // Save and Restore keep one device's colour, font and path settings from carrying over
            // to the next device.
            c.Save();

            // The position is not clipped, so temperatures outside TRange give values below 0 or
            // above 1. For example, 95 °C in a 20 to 80 range gives 1.25, and GetColour receives
            // that value unchanged.
            IV.Colour pixel_colour = ColourSchemes.GetColour(_colours, _options.TRange.GetPositionInRangeUnClipped(t_degc));
            ColourSchemes.SetColour(c, pixel_colour, 0.75);

            c.Rectangle(dev.Rectangle);
            c.Fill();

            c.SetSourceRGBA(0f, 0f, 0f, 1f);
            c.SetFontSize(_font_size);
            c.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);

            string str_temp = string.Format("{0:N1}°C", t_degc);
            // Both text lines are centred horizontally. The temperature's baseline sits one ascent
            // plus 2.5 below the box's vertical centre, and the label's baseline 2.5 above it, so
            // the two lines sit on either side of the centre.
            double x = dev.OriginX + dev.Width / 2 - c.TextExtents(str_temp).Width / 2;
            double y = dev.OriginY + dev.Height / 2 + c.FontExtents.Ascent + 2.5;
            c.MoveTo(x, y);
            c.ShowText(str_temp);

            x = dev.OriginX + dev.Width / 2 - c.TextExtents(dev.Label).Width / 2;
            y = dev.OriginY + dev.Height / 2 - 2.5;
            c.MoveTo(x, y);
            c.ShowText(dev.Label);

            c.Restore();
        }

        /// <summary>
        /// Paints a diagonal grey-white-grey gradient over the whole surface. It then paints the
        /// board image scaled so its width fills the area while keeping its aspect ratio.
        /// </summary>
        private void DrawBG()
        {
            if (!_started) return;
            Context c = new Context(_bg_surface);

            Gradient lGradient = new LinearGradient(0, 0, Width, Height);
            lGradient.AddColorStop(0, new Cairo.Color(0.67, 0.67, 0.67));
            lGradient.AddColorStop(0.5, new Cairo.Color(1, 1, 1));
            lGradient.AddColorStop(1, new Cairo.Color(0.67, 0.67, 0.67));
            c.SetSource(lGradient);
            c.Paint();

            Gtk.Image i = Gtk.Image.LoadFromResource("InsightConfig.igbt.png");
            double img_width = i.Pixbuf.Width;
            double img_height = i.Pixbuf.Height;
            double img_factor = Width / img_width;
            // Scaling after the gradient's Paint affects only the image. The same factor sizes the
            // device placements below. Example: a 1200-pixel-wide image in a 600-pixel area gives
            // a factor of 0.5.
            c.Scale(img_factor, img_factor);

            Gdk.CairoHelper.SetSourcePixbuf(c, i.Pixbuf, 0, 0);

            Dimension dim = new Dimension((int)(img_width * img_factor), (int)(img_height * img_factor));

            // Devices are placed against the scaled image size rather than the area, so their
            // boxes line up with the picture even when the area is taller or shorter than the
            // image.
            foreach (DrawnDevice d in _devices)
            {
                d.SetImageDimension(dim);
            }
            CalibrateFontSize(img_width * img_factor);
            // Paints the pixbuf set as the source above, under the scale.
            c.Paint();
            c.Dispose();
        }

        /// <summary>
        /// Copies the background, then the foreground, onto the window, and returns early until
        /// Draw has created the surfaces. The foreground must go second so its translucent
        /// rectangles cover the image.
        /// </summary>
        public void Update()
        {
            if (!_started || _fg_surface == null) return;
            Context c = Gdk.CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
            c.SetSource(_bg_surface);
            c.Paint();
            c.SetSource(_fg_surface);
            c.Paint();
            c.Dispose();
        }

        /// <summary>
        /// While drawing happens elsewhere, fills the original area with white and writes a "Popped
        /// Out" note in its middle. Does nothing if not popped out.
        /// </summary>
        public void UpdateWhilstPopped()
        {
            if (!PoppedOut) return;
            Context c = Gdk.CairoHelper.Create(_area.GdkWindow);
            c.SetSourceRGB(1, 1, 1);
            c.Paint();

            const string text = "Popped Out";
            c.SetFontSize(15);
            c.SetSourceRGB(0.4, 0.4, 0.4);

            TextExtents te = c.TextExtents(text);
            // The x value centres the text's width in the area.
            c.MoveTo(_area.Allocation.Width / 2 - te.Width / 2, _area.Allocation.Height / 2 + (c.FontExtents.Ascent + c.FontExtents.Descent) / 2);
            c.ShowText(text);
            c.Dispose();
        }
    }
}
