/*
 * Condenses a stream of samples into a bounded history of plot points and draws them as a
 * scrolling chart with Cairo. QueueData groups every 500 samples into one point: the peak current,
 * the RMS current, and mean temperatures, with NaN readings ignored. Draw rebuilds the off-screen
 * background and trace surfaces when the size or options change, and redraws the traces when new
 * points exist. Update then composites those surfaces, the legend and a timescale caption onto the
 * active window. Start must be called first, because Draw, DrawBG and Update do nothing until
 * then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Cairo;
using Insight;
using Event = Insight.Event;
namespace LanviVel.IV
{
	/// <summary>
	/// Sample input and drawing can run on different threads, so pending samples and plot points
	/// each have their own lock.
	/// </summary>
	public class LongtermData
	{
		private DrawingArea _area = null;
		/// <summary>
		/// When non-null, this replaces _area as the target for all sizing and drawing.
		/// </summary>
		private DrawingArea _popped_area = null;
		/// <summary>
		/// Holds the traces only; it is cleared to transparent on every DrawPoints so the
		/// background shows through.
		/// </summary>
		private Surface _fg_surface = null;
		private Surface _bg_surface = null;
		/// <summary>
		/// Built by DrawLegend during DrawBG and painted by Update only when the legend option is
		/// on.
		/// </summary>
		private Surface _legend_surface = null;
		private LongTermColours _colours;
		/// <summary>
		/// Raw samples wait here until _samples_per_point of them have arrived; they are then
		/// reduced to one LongTermDataPoint.
		/// </summary>
		private List<Sample> _pending_samples;
		/// <summary>
		/// Sliding window of summarised points, oldest first, capped at _max_data_points.
		/// </summary>
		private List<LongTermDataPoint> _points_to_draw;
		private object _sample_lock;
		private object _points_lock;
		/// <summary>
		/// Indexed by the integer value of LongTermItems in GetColour, so every item used must map
		/// to an index from 0 to 19.
		/// </summary>
		Colour[] _colour_array = new Colour[20]
		{
			new Colour(136.0 / 255.0, 118.0 / 255.0, 237.0 / 255.0),
			new Colour(0.0 / 255.0, 255.0 / 255.0, 0.0 / 255.0),
			new Colour(232.0 / 255.0, 232.0 / 255.0, 232.0 / 255.0),
			new Colour(230.0 / 255.0, 25.0 / 255.0, 75.0 / 255.0),
			new Colour(60.0 / 255.0, 180.0 / 255.0, 75.0 / 255.0),
			new Colour(255.0 / 255.0, 225.0 / 255.0, 25.0 / 255.0),
			new Colour(0.0 / 255.0, 130.0 / 255.0, 200.0 / 255.0),
			new Colour(245.0 / 255.0, 130.0 / 255.0, 48.0 / 255.0),
			new Colour(145.0 / 255.0, 30.0 / 255.0, 180.0 / 255.0),
			new Colour(70.0 / 255.0, 240.0 / 255.0, 240.0 / 255.0),
			new Colour(240.0 / 255.0, 50.0 / 255.0, 230.0 / 255.0),
			new Colour(210.0 / 255.0, 245.0 / 255.0, 60.0 / 255.0),
			new Colour(250.0 / 255.0, 190.0 / 255.0, 190.0 / 255.0),
			new Colour(0.0 / 255.0, 128.0 / 255.0, 128.0 / 255.0),
			new Colour(230.0 / 255.0, 190.0 / 255.0, 255.0 / 255.0),
			new Colour(170.0 / 255.0, 110.0 / 255.0, 40.0 / 255.0),
			new Colour(255.0 / 255.0, 250.0 / 255.0, 200.0 / 255.0),
			new Colour(128.0 / 255.0, 0.0 / 255.0, 0.0 / 255.0),
			new Colour(170.0 / 255.0, 255.0 / 255.0, 195.0 / 255.0),
			new Colour(128.0 / 255.0, 128.0 / 255.0, 0.0 / 255.0)
		};
		
		/// <summary>
		/// Margin in pixels: a full border sits left and right, and half a border top and bottom.
		/// For example, an 800x400 area gives a 688x344 plot whose origin is (56,28).
		/// </summary>
		double _axes_border = 56;

		/// <summary>
		/// Size the surfaces were last built for; Draw compares it with the current allocation to
		/// decide on a rebuild.
		/// </summary>
		Dimension _dimension;
		bool _started;
		bool _paused;

		public LongTermOptions Options { get; private set; }
		public bool PoppedOut => _popped_area != null;
		/// <summary>
		/// Each point also stands for 500 ms on the x axis, because DrawPoints divides XMs by this
		/// value to get the visible point count.
		/// </summary>
		private readonly double _samples_per_point;
		/// <summary>
		/// 300000 / 500 = 600 points, which is exactly the number a 300000 ms window shows.
		/// </summary>
		private readonly double _max_data_points;
		/// <summary>
		/// PNG path waiting to be written; the next Update writes it and clears the field.
		/// </summary>
		private String _topng_fn;
		/// <summary>
		/// Dirty flag, set by new points or a display change and cleared by Draw once the traces
		/// are redrawn.
		/// </summary>
		private bool _new_points_available;
		/// <summary>
		/// Converts between minutes and the stored milliseconds; for example, setting 2 stores
		/// 120000.
		/// </summary>
		public double XScaleMins
		{
			get => (Options.XMs / 60000.0);
			set => SetXScaleMs(value * 60 * 1000);
		}
		public IModeValues IMode
		{
			get => Options.IMode;
			// A mode change only triggers a redraw while running and not paused; otherwise the new
			// mode shows on the next redraw.
			set
			{
				Options.IMode = value;
				if (_started && !_paused)
				{
					_new_points_available = true;
					Draw();
				}
			}
		}
		/// <summary>
		/// Both sizes follow whichever area is active, so the plot geometry changes as soon as
		/// PopOut or PopIn is called.
		/// </summary>
		public double Width => PoppedOut ? _popped_area.Allocation.Width : _area.Allocation.Width;
		public double Height => PoppedOut ? _popped_area.Allocation.Height : _area.Allocation.Height;
		public double PlotWidth => Width - (_axes_border * 2);
		/// <summary>
		/// Only one border is subtracted vertically, because the top and bottom margins are half a
		/// border each.
		/// </summary>
		public double PlotHeight => Height - (_axes_border);
		public double PlotOriginY => _axes_border / 2;
		public double PlotOriginX => _axes_border;

		/// <summary>
		/// Builds the colour sets from the palette and takes the initial size from the main area,
		/// which is always the active one here because _popped_area is still null.
		/// </summary>
		public LongtermData(DrawingArea area, LongTermOptions options)
		{
			_area = area;
			var _upp_colours = new LongTermDeviceColours(
				GetColour(LongTermItems.UpperI),
				GetColour(LongTermItems.UpperTjiEst),
				GetColour(LongTermItems.UpperTjiAct),
				GetColour(LongTermItems.UpperTjdEst),
				GetColour(LongTermItems.UpperTjdAct));
			var _low_colours = new LongTermDeviceColours(
				GetColour(LongTermItems.LowerI),
				GetColour(LongTermItems.LowerTjiEst),
				GetColour(LongTermItems.LowerTjiAct),
				GetColour(LongTermItems.LowerTjdEst),
				GetColour(LongTermItems.LowerTjdAct));
			_colours = new LongTermColours(
				_upp_colours,
				_low_colours,
				GetColour(LongTermItems.Tref1),
				GetColour(LongTermItems.Tref2),
				GetColour(LongTermItems.Tref3),
				GetColour(LongTermItems.IRTherm1),
				GetColour(LongTermItems.IRTherm2));
			_pending_samples = new List<Sample>();
			_points_to_draw = new List<LongTermDataPoint>();
			_dimension = new Dimension((int)Width, (int)Height);
			_samples_per_point = 500;
			// 300000 / 500 = 600.
			_max_data_points = 300000 / _samples_per_point;
			_sample_lock = new object();
			_points_lock = new object();
			Options = options;
			_new_points_available = false;
		}

		/// <summary>
		/// Returns to the not-started state, drops all data, and disposes the surfaces so the next
		/// Draw after Start rebuilds them.
		/// </summary>
		public void Reset()
		{
			_started = false;
			_paused = false;
			_pending_samples = new List<Sample>();
			_points_to_draw = new List<LongTermDataPoint>();
			_new_points_available = false;
			if (PoppedOut)
				PopIn();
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
		
		public Colour GetColour(LongTermItems item) => _colour_array[(int)item];

		/// <summary>
		/// Only switches the target; the surfaces are rebuilt on the next Draw only if the new size
		/// differs.
		/// </summary>
		public void PopOut(DrawingArea area)
		{
			_popped_area = area;
		}

		public void PopIn()
		{
			_popped_area = null;
		}

		/// <summary>
		/// Non-positive maximums are ignored and the lower bound is fixed at 0; the background is
		/// redrawn because the axis labels depend on the range.
		/// </summary>
		public void SetIRange(double max)
		{
			if (max <= 0)
				return;
			Options.IRange.Set(0, max);
			DrawBG();
			if (_started && !_paused)
				DrawPoints();
		}

		/// <summary>
		/// An empty or inverted range is ignored.
		/// </summary>
		public void SetTRange(double min, double max)
		{
			if (min >= max)
				return;
			Options.TRange.Set(min, max);
			DrawBG();
			if (_started && !_paused)
				DrawPoints();
		}

		/// <summary>
		/// Only the trace spacing and the caption depend on XMs; the grid always has ten divisions,
		/// so the background is left as is.
		/// </summary>
		public void SetXScaleMs(double x_ms)
		{
			Options.XMs = x_ms;
			if (_started && !_paused)
			{
				_new_points_available = true;
				Draw();
			}
		}

		/// <summary>
		/// The grid has ten horizontal divisions, so for example 6000 ms per division gives a 60000
		/// ms window.
		/// </summary>
		public void SetXScalePerDivMs(double x_ms_per_div)
		{
			SetXScaleMs(x_ms_per_div * 10);
		}
		public void Start()
		{
			_started = true;
		}

		/// <summary>
		/// Only the change from paused to running discards pending samples and the whole history,
		/// so the plot starts fresh on resume; pausing alone keeps the data.
		/// </summary>
		public void Pause(bool enable)
		{
			bool was_paused = _paused;
			_paused = enable;
			if (was_paused && !_paused)
			{
				lock (_sample_lock)
				{
					_pending_samples.Clear();
				}
				lock (_points_lock)
				{
					_points_to_draw.Clear();
				}
			}
		}
		
		/// <summary>
		/// Samples are dropped while paused; otherwise they are collected, and each full batch
		/// becomes one point.
		/// </summary>
		public void QueueData(Sample s)
		{
			if (_paused)
				return;
			lock (_sample_lock)
			{
				_pending_samples.Add(s);
			}
			// Below the batch size, the sample is just stored.
			if (_pending_samples.Count < _samples_per_point)
				return;
			LongTermDeviceData upp, low;
			LongTermDataPoint p;
			double tref1, tref2, tref3, tc1, tc2;
			lock (_sample_lock)
			{
				double I, IRms, TjiEst, TjdEst, TjiAct, TjdAct;
				try
				{
					// NaN readings are filtered out first; Max and Average throw
					// InvalidOperationException on an empty sequence, so a batch that is all NaN
					// yields NaN, which DrawPoints draws as a gap.
					I = _pending_samples.Select(x => x.Upper.I).Where(x => !Double.IsNaN(x)).Max();
				}
				catch (System.InvalidOperationException)
				{
					I = double.NaN;
				}
				
				try
				{
					// RMS is the square root of the mean of the squared readings; for example,
					// squares of 4 and 16 average to 10, giving about 3.16.
					IRms = Math.Sqrt(_pending_samples.Select(x => x.Upper.ISquared).Where(x => !Double.IsNaN(x)).ToList().Average());
				}
				catch (System.InvalidOperationException)
				{
					IRms = double.NaN;
				}
				
				try
				{
					TjiEst = _pending_samples.Select(x => x.Upper.TjiEstDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjiEst = double.NaN;
				}
				
				try
				{
					TjdEst = _pending_samples.Select(x => x.Upper.TjdEstDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjdEst = double.NaN;
				}
				
				try
				{
					TjiAct = _pending_samples.Select(x => x.Upper.TjiActDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjiAct = double.NaN;
				}
				
				try
				{
					TjdAct = _pending_samples.Select(x => x.Upper.TjdActDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjdAct = double.NaN;
				}
				
				// The constructor takes the RMS value before the peak value, the reverse of the
				// local declaration order.
				upp = new LongTermDeviceData(IRms, I, TjiEst, TjdEst, TjiAct, TjdAct);
				
				try
				{
					I = _pending_samples.Select(x => x.Lower.I).Where(x => !Double.IsNaN(x)).Max();
				}
				catch (System.InvalidOperationException)
				{
					I = double.NaN;
				}
				
				try
				{
					IRms = Math.Sqrt(_pending_samples.Select(x => x.Lower.ISquared).Where(x => !Double.IsNaN(x)).ToList().Average());
				}
				catch (System.InvalidOperationException)
				{
					IRms = double.NaN;
				}
				
				try
				{
					TjiEst = _pending_samples.Select(x => x.Lower.TjiEstDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjiEst = double.NaN;
				}
				
				try
				{
					TjdEst = _pending_samples.Select(x => x.Lower.TjdEstDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjdEst = double.NaN;
				}
				
				try
				{
					TjiAct = _pending_samples.Select(x => x.Lower.TjiActDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				
				catch (System.InvalidOperationException)
				{
					TjiAct = double.NaN;
				}

				try
				{
					TjdAct = _pending_samples.Select(x => x.Lower.TjdActDegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					TjdAct = double.NaN;
				}
				
				low = new LongTermDeviceData(IRms, I, TjiEst, TjdEst, TjiAct, TjdAct);
				
				try
				{
					tref1 = _pending_samples.Select(x => x.Tref1DegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					tref1 = double.NaN;
				}
				
				try
				{
					tref2 = _pending_samples.Select(x => x.Tref2DegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					tref2 = double.NaN;
				}
				
				try
				{
					tref3 = _pending_samples.Select(x => x.Tref3DegC).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					tref3 = double.NaN;
				}
				
				try
				{
					tc1 = _pending_samples.Select(x => x.ThermoCouple1).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					tc1 = double.NaN;
				}
				
				try
				{
					tc2 = _pending_samples.Select(x => x.ThermoCouple2).Where(x => !Double.IsNaN(x)).ToList().Average();
				}
				catch (System.InvalidOperationException)
				{
					tc2 = double.NaN;
				}
				
				// Cleared inside the same lock so the next batch starts empty and no sample is
				// counted twice.
				_pending_samples.Clear();
			}
			// Built outside both locks; only the append needs _points_lock.
			p = new LongTermDataPoint(upp, low, tref1, tref2, tref3, tc1, tc2);
			lock (_points_lock)
			{
				_points_to_draw.Add(p);
				// Removes the oldest point, so the history never exceeds 600 entries.
				if (_points_to_draw.Count > _max_data_points)
					_points_to_draw.RemoveAt(0);
				_new_points_available = true;
			}
		}

		/// <summary>
		/// Operator.Source replaces pixels instead of blending, so painting with alpha 0 really
		/// erases the traces.
		/// </summary>
		public void Clear()
		{
			if (_fg_surface != null)
			{
				var cr = new Context(_fg_surface);
				cr.SetSourceRGBA(0,0,0,0);
				cr.Operator = Operator.Source;
				cr.Paint();
				cr.Dispose();
			}
		}
		/// <summary>
		/// Creates an alpha-capable surface compatible with the active window's target, so
		/// transparent regions let the background through when composited in Update.
		/// </summary>
		Surface CreateSurface(int width, int height)
		{
			var cr = Gdk.CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
			Surface targetSurface = cr.GetTarget();
			cr.Dispose();
			var surface = targetSurface.CreateSimilar(Content.ColorAlpha, width, height);
			targetSurface.Dispose();
			return surface;
		}

		public void Draw()
		{
			DrawingArea area = PoppedOut ? _popped_area : _area;
			if (!_started || !area.IsDrawable)
				return;
			var dimension_changed = false;
			Dimension d = new Dimension((int)Width, (int)Height);
			// A rebuild is triggered by a size change, by a missing background, or by
			// Options.HasChanged.
			if (_dimension != d || _bg_surface == null || Options.HasChanged)
			{
				Console.WriteLine("Scope: dimension changed or new");
				Console.WriteLine("samples per point is " + _samples_per_point 
					+ " _x_ms is " + Options.XMs 
					+ " Plotwidth is " + PlotWidth);
				if (_bg_surface != null)
					_bg_surface.Dispose();
				_bg_surface = CreateSurface(d.Width, d.Height);
				if (_fg_surface != null)
					_fg_surface.Dispose();
				_fg_surface = CreateSurface(d.Width, d.Height);
				// Surfaces are recreated before the background is drawn, because DrawBG needs
				// _bg_surface in place.
				Event.RaiseEvent(Event.Values.ScopePlot_RESIZED, "");
				DrawBG();
				_dimension = d;
				dimension_changed = true;
			}
			// With no new data and no rebuild, the existing trace surface is still current.
			if (!dimension_changed && !_new_points_available)
				return;
			_new_points_available = false;
			DrawPoints();
		}

		private void DrawPoints()
		{
			if (!(PoppedOut ? _popped_area : _area).IsDrawable || _fg_surface == null)
				return;
			var cr = new Context(_fg_surface);
			cr.SetSourceRGBA(0,0,0,0);
			cr.Operator = Operator.Source;
			cr.Paint();
			// For example, an XMs of 120000 gives 240 points, so only the newest 240 of the
			// history are shown.
			int points_count = (int)(Options.XMs / _samples_per_point);
			List<LongTermDataPoint> relevant_points;
			List<double> i_low, tjd_act_low, tjd_est_low, tji_act_low, tji_est_low;
			List<double> i_up, tjd_act_up, tjd_est_up, tji_act_up, tji_est_up;
			List<double> tref1, tref2, tref3, irth1, irth2;
			lock (_points_lock)
			{
				// Every series is projected into a new list while the lock is held, so drawing
				// afterwards does not touch the shared history.
				if (points_count < _points_to_draw.Count)
					relevant_points = _points_to_draw.GetRange(_points_to_draw.Count - points_count, points_count);
				else
					relevant_points = _points_to_draw;
				// IMode picks peak current for MaxPositive and RMS current otherwise.
				i_low = relevant_points.Select(p =>
					Options.IMode == IModeValues.MaxPositive ? p.Lower.IPeakAvg : p.Lower.IRMSAvg).ToList();
				tji_act_low = relevant_points.Select(p => p.Lower.TjiActAvg).ToList();
				tji_est_low = relevant_points.Select(p => p.Lower.TjiEstAvg).ToList();
				tjd_act_low = relevant_points.Select(p => p.Lower.TjdActAvg).ToList();
				tjd_est_low = relevant_points.Select(p => p.Lower.TjdEstAvg).ToList();
				i_up = relevant_points.Select(p =>
					Options.IMode == IModeValues.MaxPositive ? p.Upper.IPeakAvg : p.Upper.IRMSAvg).ToList();
				tji_act_up = relevant_points.Select(p => p.Upper.TjiActAvg).ToList();
				tji_est_up = relevant_points.Select(p => p.Upper.TjiEstAvg).ToList();
				tjd_act_up = relevant_points.Select(p => p.Upper.TjdActAvg).ToList();
				tjd_est_up = relevant_points.Select(p => p.Upper.TjdEstAvg).ToList();
				tref1 = relevant_points.Select(p => p.Tref1DegC).ToList();
				tref2 = relevant_points.Select(p => p.Tref2DegC).ToList();
				tref3 = relevant_points.Select(p => p.Tref3DegC).ToList();
				irth1 = relevant_points.Select(p => p.IRTherm1DegC).ToList();
				irth2 = relevant_points.Select(p => p.IRTherm2DegC).ToList();
			}
			// Traces are stroked in this order, so later series appear on top of earlier ones.
			DrawDevice(cr, _colours.Upper, Options.Upper, tjd_act_up, tjd_est_up, tji_act_up, tji_est_up, i_up);
			DrawDevice(cr, _colours.Lower, Options.Lower, tjd_act_low, tjd_est_low, tji_act_low, tji_est_low, i_low);
			if (Options.DrawTref1)
				DrawPoints(cr, _colours.Tref1, tref1, Options.TRange);
			if (Options.DrawTref2)
				DrawPoints(cr, _colours.Tref2, tref2, Options.TRange);
			if (Options.DrawTref3)
				DrawPoints(cr, _colours.Tref3, tref3, Options.TRange);
			if (Options.DrawIRTherm1)
				DrawPoints(cr, _colours.IRTherm1, irth1, Options.TRange);
			if (Options.DrawIRTherm2)
				DrawPoints(cr, _colours.IRTherm2, irth2, Options.TRange);
			cr.Dispose();
		}
		private void DrawDevice(Context c, LongTermDeviceColours colours, LongTermDeviceOptions options, List<double> tjdact,
			List<double> tjdest, List<double> tjiact, List<double> tjiest, List<double> i)
		{
			if (options.DrawTjdAct)
				DrawPoints(c, colours.TjdAct, tjdact, Options.TRange);
			if (options.DrawTjdEst)
				DrawPoints(c, colours.TjdEst, tjdest, Options.TRange);
			if (options.DrawTjiAct)
				DrawPoints(c, colours.TjiAct, tjiact, Options.TRange);
			if (options.DrawTjiEst)
				DrawPoints(c, colours.TjiEst, tjiest, Options.TRange);
			if (options.DrawI)
				DrawPoints(c, colours.I, i, Options.IRange);
		}

		/// <summary>
		/// Spacing is the plot width divided by the window's point count; for example, 688 px over
		/// 240 points is about 2.87 px. When there are fewer values, the start is shifted right so
		/// the newest value lands on the right edge.
		/// </summary>
		private void DrawPoints(Context c, Colour colour, List<double> values, Range range)
		{
			double spaceBetweenPoints = PlotWidth / (Options.XMs / _samples_per_point);
			if (values.Count == 0)
				return;
			c.Save();
			ColourSchemes.SetColour(c, colour, 0.8);
			c.LineWidth = 2;
			double x = PlotOriginX;
			if (values.Count * spaceBetweenPoints < PlotWidth)
			{
				x += PlotWidth - (values.Count * spaceBetweenPoints);
			}
			// find first non NaN
			int count = 0;
			// Leading NaNs still advance x so that the later values keep their time positions.
			while ((count < values.Count) && Double.IsNaN(values[count]))
			{
				count++;
				x += spaceBetweenPoints;
			}

			if (count == values.Count)
			{
				c.Restore();
				return;
			}
				
			// One minus the range position flips the axis, because Cairo's y grows downward.
			// Values outside the range fall outside the plot, and Update only copies the plot
			// rectangle.
			double y = PlotOriginY + (1-range.GetPositionInRangeUnClipped(values[count])) * PlotHeight;
			c.MoveTo(x, y);
			bool skipped = false;
			foreach (var d in values.GetRange(count, values.Count - count))
			{
				x += spaceBetweenPoints;
				if (Double.IsNaN(d))
				{
					skipped = true;
					continue;
				}
				y = PlotOriginY + (1-range.GetPositionInRangeUnClipped(d)) * PlotHeight;
				// After a NaN gap, a new subpath is started so the line does not bridge the gap.
				if (skipped)
					c.MoveTo(x, y);
				else
					c.LineTo(x, y);
				skipped = false;
			}
			c.Stroke();
			c.Restore();
		}

		/// <summary>
		/// The legend is 12% of the plot width with a 120 px minimum, and each row is 4% of the
		/// plot height with a 20 px minimum. The square swatch is 75% of the row height.
		/// </summary>
		private void DrawLegend()
		{
			List<LegendItem> items = GetLegendItems();
			var font_size = 20;
			var legendWidth_pc = PlotWidth * 0.12;
			var legendWidth = legendWidth_pc < 120 ? 120 : legendWidth_pc;
			var height_pc = PlotHeight * 0.04;
			var height = height_pc < font_size ? font_size : height_pc;
			var text_height = height * 0.75;
			var available_width = legendWidth - (15 + text_height);
			// Adds half a row of padding below the entries.
			double legendHeight = items.Count * height + height / 2;
			if (_legend_surface != null)
				_legend_surface.Dispose();
			// The extra 4 px leaves room for the 2 px inset and the outline stroke.
			_legend_surface = CreateSurface((int)legendWidth + 4, (int)legendHeight + 4);
			var cr = new Context(_legend_surface);
			cr.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
			// Steps the font down from 50 in 0.1 steps until the reference text "Upper Current"
			// fits both the free width and the swatch height; all entries use that size.
			double f = 50;
			do
			{
				f -= 0.1;
				cr.SetFontSize(f);
			} while ((cr.TextExtents("Upper Current").Width > available_width) ||
			         (cr.TextExtents("Upper Current").Height > text_height-2));

			// With no entries, the surface stays blank.
			if (items.Count > 0)
			{
				cr.LineWidth = 1;
				cr.SetSourceRGB(0.9, 0.9, 0.9);
				double y = 2, x = 2;
				Rectangle rec = new Rectangle(x, y, legendWidth, (legendHeight - height / 4));
				cr.Rectangle(rec);
				cr.Stroke();
				cr.Rectangle(rec);
				cr.SetSourceRGBA(0, 0, 0.4, 0.4);
				cr.Fill();
				foreach (LegendItem item in items)
				{
					cr.SetSourceRGB(item.Colour.R, item.Colour.G, item.Colour.B);
					cr.Rectangle(x + 5, y + (height / 4), text_height, text_height);
					cr.Fill();
					cr.SetSourceRGB(0.9, 0.9, 0.9);
					cr.Rectangle(x + 5, y + (height / 4), text_height, text_height);
					cr.Stroke();
					var text = item.Text;
					// Places the baseline so the text is vertically centred on the row.
					cr.MoveTo(x + 10 + text_height, y + (height / 2) + ((cr.FontExtents.Ascent + cr.FontExtents.Descent) / 2));
					cr.ShowText(text);
					y += height;
				}
			}

			cr.Dispose();
		}

		/// <summary>
		/// Entry order matches the drawing order: upper device, lower device, then the reference
		/// and IR temperatures.
		/// </summary>
		private List<LegendItem> GetLegendItems()
		{
			List<LegendItem> items = new List<LegendItem>();
			GetLegendDeviceItems(items, Options.Upper, _colours.Upper, "Upper");
			GetLegendDeviceItems(items, Options.Lower, _colours.Lower, "Lower");
			if (Options.DrawTref1)
				items.Add(new LegendItem("Tref 1", _colours.Tref1));
			if (Options.DrawTref2)
				items.Add(new LegendItem("Tref 2", _colours.Tref2));
			if (Options.DrawTref3)
				items.Add(new LegendItem("Tref 3", _colours.Tref3));
			if (Options.DrawIRTherm1)
				items.Add(new LegendItem("IR Therm 1", _colours.IRTherm1));
			if (Options.DrawIRTherm2)
				items.Add(new LegendItem("IR Therm 2", _colours.IRTherm2));
			return items;
		}

		private void GetLegendDeviceItems(List<LegendItem> items, LongTermDeviceOptions options, LongTermDeviceColours colours, string prefix)
		{
			if (options.DrawI)
				items.Add(new LegendItem(prefix + " Current", colours.I));
			if (options.DrawTjiEst)
				items.Add(new LegendItem(prefix + " Tji(est)", colours.TjiEst));
			if (options.DrawTjiAct)
				items.Add(new LegendItem(prefix + " Tji(act)", colours.TjiAct));
			if (options.DrawTjdEst)
				items.Add(new LegendItem(prefix + " Tjd(est)", colours.TjdEst));
			if (options.DrawTjdAct)
				items.Add(new LegendItem(prefix + " Tjd(Act)", colours.TjdAct));
		}

		/// <summary>
		/// Paints the black background, a dotted 10x10 grid, the plot border, minor ticks at 50 per
		/// edge, and both axes. It also rebuilds the legend, so the legend follows option changes.
		/// </summary>
		private void DrawBG()
		{
			DrawingArea area = PoppedOut ? _popped_area : _area;
			if (!_started || !area.IsDrawable || _bg_surface == null)
				return;
			var c = new Context(_bg_surface);
			c.SetSourceRGBA(0, 0, 0, 1);
			c.Paint();

			double right = PlotOriginX + PlotWidth;
			c.SetSourceRGBA(0.7, 0.7, 0.7, 1);
			// One 1 px dot per 1/50 of the width; for example, a plot 688 px wide gives gaps of
			// about 12.76 px.
			double[] dash = { 1.0, (PlotWidth / 50) - 1.0 };
			// The loop stops before the bottom edge, which the border rectangle draws instead.
			for (double y = PlotOriginY; y < PlotOriginY + PlotHeight; y += PlotHeight / 10)
			{
				c.LineWidth = 1;
				c.Save();
				c.LineCap = LineCap.Round;
				c.SetDash(dash, 0);
				c.MoveTo(_axes_border, y);
				c.LineTo(right, y);
				c.Stroke();
				c.Restore();
			}

			dash = new double[] { 1.0, (PlotHeight / 50) - 1.0 };
			for (double x = PlotOriginX; x < PlotOriginX + PlotWidth; x += PlotWidth / 10)
			{
				c.LineWidth = 1;
				c.Save();
				c.LineCap = LineCap.Round;
				c.SetDash(dash, 0);
				c.MoveTo(x, PlotOriginY);
				c.LineTo(x, PlotOriginY + PlotHeight);
				c.Stroke();
				c.Restore();
			}

			c.Save();
			c.LineCap = LineCap.Square;
			c.LineWidth = 1;
			c.SetSourceRGBA(76 / 255.0, 133 / 255.0, 219 / 255.0, 1);
			c.MoveTo(PlotOriginX, PlotOriginY);
			c.LineTo(PlotOriginX + PlotWidth, PlotOriginY);
			c.LineTo(PlotOriginX + PlotWidth, PlotOriginY + PlotHeight);
			c.LineTo(PlotOriginX, PlotOriginY + PlotHeight);
			c.ClosePath();
			c.Stroke();

			for (double x = PlotOriginX; x < PlotOriginX + PlotWidth; x += PlotWidth / 50)
			{
				c.MoveTo(x, PlotOriginY);
				c.LineTo(x, PlotOriginY + 5);
				c.MoveTo(x, PlotOriginY + PlotHeight - 5);
				c.LineTo(x, PlotOriginY + PlotHeight);
				c.Stroke();
			}

			for (double y = PlotOriginY; y < PlotOriginY + PlotHeight; y += PlotHeight / 50)
			{
				c.MoveTo(PlotOriginX, y);
				c.LineTo(PlotOriginX + 5, y);
				c.MoveTo(PlotOriginX + PlotWidth - 5, y);
				c.LineTo(PlotOriginX + PlotWidth, y);
				c.Stroke();
			}

			DrawLegend();

			// Restoring first drops the dash and cap settings before the axes are drawn.
			c.Restore();
			// Current goes on the left margin and junction temperature on the right, both with
			// integer labels.
			DrawYAxis(c, 0, false, Options.IRange, "I<sub>C(on)</sub>(Amps)", new Colour(1, 1, 1), 0);
			DrawYAxis(c, _axes_border + PlotWidth, true, Options.TRange, "T<sub>j</sub>(°C)",
				new Colour(1, 1, 1), 0);
			c.Dispose();
		}

		/// <summary>
		/// Draws the axis line in the middle of a margin, with ticks 10 px long pointing toward the
		/// plot. There are eleven labels counting down from Max by a tenth of the extent; for
		/// example, 0–50 gives 50, 45, … 0.
		/// </summary>
		void DrawYAxis(Context c, double xoffset, bool rhs, Range range, string markup, Colour colour, int dec_places)
		{
			double mult, text_offset;
			double axis_x = xoffset + _axes_border / 2;
			if (rhs)
			{
				mult = -10;
				text_offset = axis_x + 7;
			}
			else
			{
				mult = 10;
				text_offset = axis_x - 7;
			}

			ColourSchemes.SetColour(c, colour);
			c.LineWidth = 1;
			c.MoveTo(axis_x, PlotOriginY);
			c.LineTo(axis_x, PlotOriginY + PlotHeight);
			c.Stroke();
			double val = range.Max;
			// The half-step slack lets the bottom tick through despite floating-point drift in y.
			for (double y = PlotOriginY;
			     y <= PlotOriginY + PlotHeight + (PlotHeight / 20);
			     y += PlotHeight / 10)
			{
				c.MoveTo(axis_x + 0, y);
				c.LineTo(axis_x + mult, y);
				c.Stroke();
				string text = String.Format("{0:N"+dec_places+"}", val);
				val -= range.Extent / 10;
				double x_adjust = rhs ? axis_x + mult - 2 - c.FontExtents.Ascent : axis_x + mult + 10;
				double y_adjust = rhs ? -(c.TextExtents(text).Width / 2) : c.TextExtents(text).Width / 2;
				PrintVertical(c, text, x_adjust, y + y_adjust, rhs);

			}
			PrintYAxisLabel(c, markup, (int)text_offset, (int)(PlotOriginY + PlotHeight / 2), rhs);
		}

		/// <summary>
		/// Uses Pango so the markup, such as subscripts, is rendered. The label is rotated a
		/// quarter turn, clockwise on the right and anticlockwise on the left, and centred on (x,y)
		/// using the ink extents.
		/// </summary>
		private void PrintYAxisLabel(Context c, string markup, int x, int y, bool rhs)
		{
			double rotation;
			if (rhs)
				rotation = 1.5708;
			else
				rotation = -1.5708;
			c.Save();
			var layout = Pango.CairoHelper.CreateLayout(c);
			layout.SetMarkup(markup);
			Pango.Rectangle ink_rect, logi_rect;
			layout.GetPixelExtents(out ink_rect, out logi_rect);
			double x_adjust = rhs ? ink_rect.Height : -ink_rect.Height;
			double y_adjust = rhs ? -(ink_rect.Width / 2) : ink_rect.Width / 2;
			c.MoveTo(x + x_adjust, y + y_adjust);
			c.Rotate(rotation);
			var fontface = c.GetContextFontFace();
			layout.FontDescription = Pango.FontDescription.FromString(fontface.ToString());
			fontface.Dispose();
			Pango.CairoHelper.ShowLayout(c, layout);
			layout.FontDescription.Dispose();
			layout.Dispose();
			c.Restore();
		}

		/// <summary>
		/// Rotates tick labels the same way as the axis title on that side.
		/// </summary>
		void PrintVertical(Context c, string text, double x, double y, bool rhs)
		{
			double rotation;

			if (rhs)
				rotation = 1.5708;
			else
				rotation = -1.5708;
			c.Save();
			c.MoveTo(x, y);
			c.Rotate(rotation);
			c.ShowText(text);
			c.Restore();
		}

		/// <summary>
		/// Only records the request and returns whether it was accepted; the file is written at the
		/// end of the next Update, so it captures the composited frame.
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

		/// <summary>
		/// Copies the window's current content into an ARGB32 image of the plot's full size and
		/// writes it to the requested path.
		/// </summary>
		void ToPNG()
		{
			var source = Gdk.CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
			var real = new Context(new ImageSurface(Format.ARGB32, (int)Width, (int)Height)) { Operator = Operator.Source };
			real.SetSource(source.GetTarget());
			real.Paint();
			real.GetTarget().WriteToPng(_topng_fn);
			_topng_fn = null;
			real.GetTarget().Dispose();
			real.Dispose();
			source.GetTarget().Dispose();
			source.Dispose();
		}

		/// <summary>
		/// Composites the frame: the whole background, then the trace surface filled only inside
		/// the plot rectangle, then the legend inset by 10 px, then the caption.
		/// </summary>
		public void Update()
		{
			if (!_started || _fg_surface == null)
				return;
			var cr = Gdk.CairoHelper.Create((PoppedOut ? _popped_area : _area).GdkWindow);
			cr.SetSource(_bg_surface);
			cr.Paint();
			cr.SetSource(_fg_surface);
			Rectangle actual_region = new Rectangle(PlotOriginX, PlotOriginY, PlotWidth, PlotHeight);
			cr.Rectangle(actual_region);
			cr.Fill();
			// draw legend on top
			if (Options.DrawLegend)
			{
				cr.SetSource(_legend_surface, PlotOriginX + 10, PlotOriginY + 10);
				cr.Paint();
			}

			// Write the input x scale
			cr.SetSourceRGB(1, 1, 1);
			cr.SetFontSize(12);
			// Truncated to whole minutes; for example, 90000 ms shows "1 minute", and only values
			// above one get a plural.
			int minutes = (int)(Options.XMs / (60 * 1000));
			string text = "Timescale is " + minutes +
			              " minute" + (minutes > 1 ? "s" : "");
			var y = PlotOriginY + PlotHeight + cr.TextExtents(text).Height + 5;
			var x = PlotOriginX + PlotWidth - cr.TextExtents(text).Width - 10;
			cr.MoveTo(x, y);
			cr.ShowText(text);
			cr.Dispose();
			if (_topng_fn != null)
				ToPNG();
		}

		/// <summary>
		/// While popped out, the original area shows a white placeholder with centred grey text.
		/// </summary>
		public void UpdateWhilstPopped()
		{
			if (!PoppedOut)
				return;
			var cr = Gdk.CairoHelper.Create((_area).GdkWindow);
			cr.SetSourceRGB(1,1,1);
			cr.Paint();
			var text = "Popped Out";
			cr.SetFontSize(15);
			cr.SetSourceRGB(0.4, 0.4, 0.4);
			TextExtents extents = cr.TextExtents(text);
			cr.MoveTo(_area.Allocation.Width / 2 - extents.Width / 2,
			          _area.Allocation.Height / 2 +
			          (cr.FontExtents.Ascent + cr.FontExtents.Descent) / 2);
			cr.ShowText(text);
			cr.Dispose();
		}
	}
}
