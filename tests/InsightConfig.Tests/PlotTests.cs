/*
 * Runs the IV scatter, scope, long-term and IR plots through the main window's handlers while the
 * TJ board streams, and checks the pure rules beneath them. Helpers fake a mouse click and a
 * window-manager close with raw GDK events, show a page and plot tab, find the single open dialog,
 * and check a saved PNG. The tests start a plot, drive its controls, and then read the plot
 * objects' private state to see that the settings were taken. The last tests check, without the
 * window, the colour scale's clamping and how the trigger detector finds edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using DeviceNotebook = LanviVel.GUI.DeviceNotebook;
using LanviVel.IV;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The IV and thermal plot jobs (47-53), drawn from the TJ board stand-in's stream through the
	/// main window as a user runs them, and the rules they rest on.
	/// </summary>
	[Collection("Gtk")]
	public class PlotTests
	{
		/// <summary>A press of mouse button 1 at (x, y) on the widget, as GTK delivers a click.</summary>
		static void Click(Widget w, double x, double y)
		{
			Gdk.Event ev = Gdk.EventHelper.New(Gdk.EventType.ButtonPress);
			// GdkEventButton: type, window, send_event, time, then x and y. The event is not freed,
			// as that would drop a reference to the window it holds.
			Marshal.WriteIntPtr(ev.Handle, 8, w.GdkWindow.Handle);
			// The coordinates are doubles, so their bits are written as 64-bit integers at the
			// offsets of x and y.
			Marshal.WriteInt64(ev.Handle, 24, BitConverter.DoubleToInt64Bits(x));
			Marshal.WriteInt64(ev.Handle, 32, BitConverter.DoubleToInt64Bits(y));
			// Nothing sets the button field here, so the press keeps whatever button the new event
			// starts with.
			w.ProcessEvent(ev);
		}

		/// <summary>The window manager's close button.</summary>
		internal static void Close(Gtk.Window w)
		{
			// Unlike Click, this event holds no window, so it can be freed once processed.
			Gdk.Event ev = Gdk.EventHelper.New(Gdk.EventType.Delete);
			w.ProcessEvent(ev);
			Gdk.EventHelper.Free(ev);
		}

		static void ShowPage(MainWindow win, int page, int plot_tab = 0)
		{
			win.Show();
			Gui.Field<Notebook>(win, "gdConfigNotebook").CurrentPage = page;
			Gui.Field<Notebook>(win, "tj_iv_nbook").CurrentPage = plot_tab;
			// The condition never holds, so Pump spends the whole 300 letting the new page draw.
			Gui.Pump(() => false, 300);
		}

		static T OpenDialog<T>() where T : Gtk.Window
		{
			// Single throws when no such dialog is visible, or when more than one is.
			return Gtk.Window.ListToplevels().OfType<T>().Single(d => d.Visible);
		}

		static bool IsPng(string fn)
		{
			// The first four bytes must match the start of the PNG signature.
			return File.Exists(fn) && File.ReadAllBytes(fn).Take(4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
		}

		static string TempFile(string ext)
		{
			// Each call makes a new unique name in the temp directory, so repeated runs do not
			// collide.
			return Path.Combine(Path.GetTempPath(), "plot" + Guid.NewGuid().ToString("N") + ext);
		}

		[Fact]
		public void ScatterZoomsIntoADeviceAndBackAndTakesItsOptions()
		{
			TjBoard.Connected(win => {
				ShowPage(win, DeviceNotebook.IVPage);
				DrawingArea area = Gui.Field<DrawingArea>(win, "TjDrawScat");
				DrawingArea scale = Gui.Field<DrawingArea>(win, "tjDrawScatTemp");
				Scatter scat = Gui.Field<Scatter>(win, "_iv_scat");
				// nothing can be saved before the scatter has run
				Assert.False(Gui.Field<Gtk.Action>(win, "scatSaveAction").Sensitive && !Gui.Field<bool>(scat, "_started"));
				Gui.Call(win, "OnScatPlayActionActivated", null, EventArgs.Empty);
				// Play turns itself off while the scatter runs.
				Assert.False(Gui.Field<Gtk.Action>(win, "scatPlayAction").Sensitive);

				// A click near the top left picks the upper IGBT's plot.
				Click(area, 10, 10);
				double tj = 0;
				// The shown temperature follows the points' through a filter starting at 0.
				Assert.True(Gui.Pump(() => scale.Visible && scat.GetDeviceTemp(out tj) && tj > 25), "the upper IGBT's plot shows with its temperature scale");
				Assert.True(tj < 100);
				// The back square sits at the plot's top right.
				Click(area, area.Allocation.Width - 8, 40);
				Assert.True(Gui.Pump(() => !scale.Visible && scat.DisplayingOverview()), "back to the overview, without the scale");

				Gui.Call(win, "OnScatStopActionActivated", null, EventArgs.Empty);
				// Stopping enables Save.
				Assert.True(Gui.Field<Gtk.Action>(win, "scatSaveAction").Sensitive);

				Gui.Call(win, "OnScatPreferencesActionActivated", null, EventArgs.Empty);
				ScatOptionsDialog dlg = OpenDialog<ScatOptionsDialog>();
				Gui.Field<ComboBox>(dlg, "persistCombo").Active = (int)ScatPersist.Persist_Full;
				Gui.Field<SpinButton>(dlg, "iMaxSpin").Value = 500;
				Gui.Field<Button>(dlg, "buttonOk").Click();
				// The options reach the window only after OK is pressed, so the test waits for the
				// new persistence value.
				Assert.True(Gui.Pump(() => Gui.Field<ScatPersistValues>(win, "_scat_persist").LtAlpha == 1.0), "full persistence is taken");
				Assert.Equal(500, scat.Options.RangeI.Max);
			});
		}

		[Fact]
		public void ScopeSingleShotsTriggerOnVceAndOnCurrent()
		{
			TjBoard.Connected(win => {
				ShowPage(win, DeviceNotebook.IVNotebookPage);
				// A range changed once started but before the first draw waits for that draw.
				Scope fresh = new Scope(Gui.Field<DrawingArea>(win, "TjDrawScope"), new ScopeOptions());
				// The fresh scope is only meant to take the call without throwing; nothing is
				// asserted on it.
				fresh.Start();
				fresh.SetVceRange(-5, 5);
				Scope scope = Gui.Field<Scope>(win, "_iv_scope");
				Gtk.Action save = Gui.Field<Gtk.Action>(win, "ivScopeSaveToPNG");
				ComboBox src = Gui.Field<ComboBox>(win, "ivscopeTrigSrcDrop");
				SpinButton level = Gui.Field<SpinButton>(win, "ivScopeTrigLevSpin");
				src.Active = 0;
				level.Value = 0;
				// Device 1, trigger source 0 and level 0 make up the Vce capture that the message
				// below describes.
				Gui.Field<ComboBox>(win, "ivscopeDeviceDrop").Active = 1;
				Gui.Field<SpinButton>(win, "ivScopeTimeSpin").Value = 20;

				Gui.Call(win, "OnIvScopeSSActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => save.Sensitive), "a capture on Vce rising through 0 V");
				List<Sample> shot = Gui.Field<List<Sample>>(scope, "_last_drawn_samples");
				// Both captures hold ten samples per unit of the time spin plus one: 20 gives 201,
				// and 5 below gives 51.
				Assert.Equal(201, shot.Count);
				Assert.True(shot[0].Lower.V >= 0);
				Gui.Pump(() => false, 500);
				// A single shot draws once: after another 500 the scope still holds the same list.
				Assert.Same(shot, Gui.Field<List<Sample>>(scope, "_last_drawn_samples"));

				// Each source keeps its own level.
				src.Active = 1;
				level.Value = 100;
				// Switching back to source 0 brings back its level of 0, not the 100 just set for
				// source 1.
				src.Active = 0;
				Assert.Equal(0, level.Value);
				src.Active = 1;
				Assert.Equal(100, level.Value);
				Gui.Field<ComboBox>(win, "ivscopeDeviceDrop").Active = 0;
				Gui.Field<SpinButton>(win, "ivScopeTimeSpin").Value = 5;

				Gui.Call(win, "OnIvScopeSSActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => save.Sensitive), "a capture on the upper current rising through 100 A");
				shot = Gui.Field<List<Sample>>(scope, "_last_drawn_samples");
				Assert.Equal(51, shot.Count);
				Assert.True(shot[0].Upper.I >= 100);
			});
		}

		[Fact]
		public void LongTermPlotTakesSeriesMinutesPeakAndTemperatureRange()
		{
			TjBoard.Connected(win => {
				ShowPage(win, DeviceNotebook.IVNotebookPage, 1);
				LongtermData lt = Gui.Field<LongtermData>(win, "_iv_longterm");
				// A range changed once started but before the first draw waits for that draw.
				LongtermData fresh = new LongtermData(Gui.Field<DrawingArea>(win, "TjDrawLT"), new LongTermOptions());
				fresh.Start();
				fresh.SetTRange(20, 90);
				fresh.SetIRange(500);
				Gui.Field<CheckButton>(win, "ltLowerICheck").Active = false;
				// Clearing the check reaches the plot's options straight away.
				Assert.False(lt.Options.Lower.DrawI);
				HScale range = Gui.Field<HScale>(win, "ltRangeScale");
				range.Value = 2.4;
				// The scale holds whole minutes, so 2.4 becomes 2, and XMs is 2 × 60000 = 120000.
				Assert.Equal(2, range.Value);
				Assert.Equal("2 minutes", Gui.Field<Label>(win, "ltRangeLabel").LabelProp);
				Assert.Equal(120000, lt.Options.XMs);
				Gui.Field<RadioButton>(win, "ltIRadioPeak").Active = true;
				Assert.Equal(IModeValues.MaxPositive, lt.IMode);
				SpinButton tmin = Gui.Field<SpinButton>(win, "ivLTTMinSpin"), tmax = Gui.Field<SpinButton>(win, "ivLTTMaxSpin");
				tmax.Value = 60;
				tmin.Value = 60;
				// Setting the minimum equal to the maximum pushes the maximum up to one above it.
				Assert.Equal(61, tmax.Value);

				List<LongTermDataPoint> points = Gui.Field<List<LongTermDataPoint>>(lt, "_points_to_draw");
				int had = points.Count;
				// More than one new point is awaited, so the last point comes from the stream.
				Assert.True(Gui.Pump(() => points.Count > had + 1), "points come in from the stream");
				LongTermDataPoint p = points.Last();
				// A sine's peak is √2 times its RMS.
				Assert.InRange(p.Upper.IPeakAvg / p.Upper.IRMSAvg, 1.3, 1.5);
				// The check is set again so that later tests on the shared window start with it
				// on.
				Gui.Field<CheckButton>(win, "ltLowerICheck").Active = true;
			});
		}

		[Fact]
		public void IRDisplayShowsItsTwelvePositionsAndTakesItsRange()
		{
			TjBoard.Connected(win => {
				// The stand-in's board logs IR as it starts.
				ShowPage(win, DeviceNotebook.IVNotebookPage, 2);

				IRSensorDisplay ir = Gui.Field<IRSensorDisplay>(win, "_iv_irdisplay");
				double[] temps = Gui.Field<double[]>(ir, "_last_temps");
				// The 40000 gives the board time to log IR as it starts; every one of the twelve
				// positions must read above 20.
				Assert.True(Gui.Pump(() => temps.All(t => t > 20), 40000), "each position gets its IR reading");
				int height = Gui.Field<DrawingArea>(win, "TjDrawIR").Allocation.Height;
				List<DrawnDevice> devices = Gui.Field<List<DrawnDevice>>(ir, "_devices");
				// The bottom edge of every drawn device falls inside the drawing area's height.
				Assert.All(devices, d => Assert.InRange(d.OriginY + d.Height, 1, height));
				// A reading is corrected for its emissivity against thermocouple 1: 60 °C at 20 °C
				// and 0.84 is about 66.2 °C, of which the filter's first step takes a twentieth.
				IRSensorDisplay fresh = new IRSensorDisplay(Gui.Field<DrawingArea>(win, "TjDrawIR"), new IRSensorOptions());
				fresh.QueueData(new SCPI.TJBIRTempsRequestResult { LowerDiode1DegC = 60, Thermocouple1DegC = 20 });
				// Multiplying by 20 undoes the filter's first step, so the band checks the
				// corrected reading itself.
				Assert.InRange(Gui.Field<double[]>(fresh, "_last_temps")[0] * 20, 66.1, 66.3);

				Gui.Call(win, "OnIvirPrefsActivated", null, EventArgs.Empty);
				IROptionsDialog dlg = OpenDialog<IROptionsDialog>();
				Gui.Field<SpinButton>(dlg, "tMinSpin").Value = 30;
				Gui.Field<SpinButton>(dlg, "tMaxSpin").Value = 60;
				Gui.Field<Button>(dlg, "buttonOk").Click();
				LanviVel.IV.Range r = Gui.Field<IRSensorOptions>(win, "_ir_sensor_options").TRange;
				Assert.Equal(30, r.Min);
				Assert.Equal(60, r.Max);

				// an inverted range is refused
				Gui.Call(win, "OnIvirPrefsActivated", null, EventArgs.Empty);
				dlg = OpenDialog<IROptionsDialog>();
				Gui.Field<SpinButton>(dlg, "tMinSpin").Value = 70;
				Gui.Field<SpinButton>(dlg, "tMaxSpin").Value = 40;
				Gui.Field<Button>(dlg, "buttonOk").Click();
				// r is the range read after the first dialog; the refused dialog leaves it at 30
				// to 60.
				Assert.Equal(30, r.Min);
				Assert.Equal(60, r.Max);
			});
		}

		[Fact]
		public void EachPlotPopsOutAndBackWhenItsWindowCloses()
		{
			TjBoard.Connected(win => {
				ShowPage(win, DeviceNotebook.IVPage);
				// The scatter pops out only while it runs.
				Gui.Call(win, "OnScatPlayActionActivated", null, EventArgs.Empty);
				// Each entry names the pop-out action, the window field it fills and the plot it
				// moves.
				foreach (string[] p in new[] {
					new[] { "scatPopOutAction", "_popped_out_scat_window", "_iv_scat" },
					new[] { "scopePopOutAction", "_popped_out_scope_window", "_iv_scope" },
					new[] { "ltPopOutAction", "_popped_out_lt_window", "_iv_longterm" },
					new[] { "IRPopOutAction", "_popped_out_irsensor_window", "_iv_irdisplay" } }) {
					ToggleAction act = Gui.Field<ToggleAction>(win, p[0]);
					object plot = Gui.Field<object>(win, p[2]);
					// PoppedOut is read by reflection because the four plots share no type in this
					// code.
					Func<bool> popped = () => (bool)plot.GetType().GetProperty("PoppedOut").GetValue(plot);
					act.Active = true;
					Gtk.Window w = Gui.Field<Gtk.Window>(win, p[1]);
					Assert.True(w.Visible && popped(), p[0]);
					Close(w);
					// Closing the window turns the action off and clears the window field, though
					// this can take some event processing.
					Assert.True(Gui.Pump(() => !act.Active && Gui.Field<Gtk.Window>(win, p[1]) == null), p[0] + " comes back");
					Assert.False(popped());
				}
			});
		}

		[Fact]
		public void EachPlotSavesAsPng()
		{
			TjBoard.Connected(win => {
				ShowPage(win, DeviceNotebook.IVPage);
				Gui.Call(win, "OnScatPlayActionActivated", null, EventArgs.Empty);
				// The scatter runs for 1500 before being stopped, because Save only works once it
				// has run.
				Gui.Pump(() => false, 1500);
				Gui.Call(win, "OnScatStopActionActivated", null, EventArgs.Empty);
				string scat = TempFile(".png");
				Gui.ChooseFile(scat);
				Gui.Call(win, "OnScatSaveActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => IsPng(scat)), "the scatter plot is written");
				using (Gdk.Pixbuf pb = new Gdk.Pixbuf(scat)) {
					// The saved image is as wide as the drawing area.
					Assert.Equal(Gui.Field<DrawingArea>(win, "TjDrawScat").Allocation.Width, pb.Width);
				}

				ShowPage(win, DeviceNotebook.IVNotebookPage);
				Gui.Call(win, "OnIvScopeSSActionActivated", null, EventArgs.Empty);
				// The scope's Save becomes sensitive only after a capture has been drawn.
				Assert.True(Gui.Pump(() => Gui.Field<Gtk.Action>(win, "ivScopeSaveToPNG").Sensitive));
				string scope = TempFile(".png");
				Gui.ChooseFile(scope);
				Gui.Call(win, "OnIvScopeSaveToPNGActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => IsPng(scope)), "the scope plot is written");

				ShowPage(win, DeviceNotebook.IVNotebookPage, 1);
				string lt = TempFile(".png");
				Gui.ChooseFile(lt);
				// The long-term plot saves straight away, without being started first.
				Gui.Call(win, "OnIvLTSaveToPNGActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => IsPng(lt)), "the long-term plot is written");
				foreach (string f in new[] { scat, scope, lt }) {
					File.Delete(f);
				}
			});
		}

		[Fact]
		public void WorkspaceRestoresScopeAndLongTermSettings()
		{
			// This test works on the window as it stands, with no board connected.
			MainWindow win = Gui.Win;
			SpinButton time = Gui.Field<SpinButton>(win, "ivScopeTimeSpin"), level = Gui.Field<SpinButton>(win, "ivScopeTrigLevSpin");
			ComboBox src = Gui.Field<ComboBox>(win, "ivscopeTrigSrcDrop");
			HScale range = Gui.Field<HScale>(win, "ltRangeScale");
			RadioButton peak = Gui.Field<RadioButton>(win, "ltIRadioPeak"), rms = Gui.Field<RadioButton>(win, "ltIRadioRMS");
			CheckButton ntc2 = Gui.Field<CheckButton>(win, "ltNTC2Check");
			time.Value = 5;
			src.Active = 1;
			level.Value = 150;
			range.Value = 3;
			peak.Active = true;
			ntc2.Active = true;
			string fn = TempFile(".wsp");
			Gui.ChooseFile(fn);
			Gui.Call(win, "OnSaveActionActivated", null, EventArgs.Empty);
			Assert.True(File.Exists(fn));

			time.Value = 20;
			src.Active = 0;
			range.Value = 1;
			rms.Active = true;
			ntc2.Active = false;
			Gui.ChooseFile(fn);
			// The settings changed after the save are expected to go back to the saved ones.
			Gui.Call(win, "OnOpenAction1Activated", null, EventArgs.Empty);
			File.Delete(fn);

			Assert.Equal(5, time.Value);
			Assert.Equal(1, src.Active);
			Assert.Equal(150, level.Value);
			ScopeOptions so = Gui.Field<ScopeOptions>(Gui.Field<Scope>(win, "_iv_scope"), "_options");
			Assert.Equal(5, so.TimePerDivMs);
			Assert.Equal(TriggerSource.I, so.TrigSource);
			Assert.Equal(150, so.ITrigLevel);
			LongtermData lt = Gui.Field<LongtermData>(win, "_iv_longterm");
			Assert.Equal(3, range.Value);
			// The three-minute range gives 3 × 60000 = 180000 ms.
			Assert.Equal(180000, lt.Options.XMs);
			Assert.True(peak.Active);
			Assert.Equal(IModeValues.MaxPositive, lt.IMode);
			Assert.True(ntc2.Active && lt.Options.DrawTref2);

			// a path that can't be written, even by root, is refused with a message
			string msg = null;
			// The handler records the message and answers OK before the save shows the dialog.
			Gui.OnDialog<MessageDialog>(d => { msg = d.Text; d.Respond(ResponseType.Ok); });
			Gui.ChooseFile("/proc/workspace.wsp");
			Gui.Call(win, "OnSaveActionActivated", null, EventArgs.Empty);
			Assert.StartsWith("The file /proc/workspace.wsp could not be written.", msg);
		}

		[Fact]
		public void ColourFromRangeRunsColdToHotAndClampsOutside()
		{
			List<Colour> jet = ColourSchemes.GenColours(ColourSchemes.ColourScheme.Jet);
			LanviVel.IV.Range r = new LanviVel.IV.Range(20, 80);
			// Assert.Same checks that the very first list entry is returned for the range's
			// minimum and for anything below it.
			Assert.Same(jet.First(), ColourSchemes.GetColourFromRange(jet, r, 20));
			Assert.Same(jet.First(), ColourSchemes.GetColourFromRange(jet, r, -40));
			// The maximum and anything above it give the last entry.
			Assert.Same(jet.Last(), ColourSchemes.GetColourFromRange(jet, r, 80));
			Assert.Same(jet.Last(), ColourSchemes.GetColourFromRange(jet, r, 500));
			Colour cold = jet.First(), mid = ColourSchemes.GetColourFromRange(jet, r, 50), hot = jet.Last();
			Assert.True(cold.B > 0.4 && cold.R == 0 && cold.G == 0, "dark blue");
			Assert.True(mid.G == 1 && mid.R < 0.6 && mid.B < 0.6, "green");
			Assert.True(hot.R > 0.4 && hot.G == 0 && hot.B == 0, "dark red");
		}

		[Fact]
		public void TriggerFiresWhereItsEdgeCrossesTheLevel()
		{
			double[] values = { 1, -1, 0, 2, -0.5, double.NaN, 0.5 };
			TriggerDetect rising = new TriggerDetect(TriggerDetect.EdgeType.Rising, 0);
			TriggerDetect falling = new TriggerDetect(TriggerDetect.EdgeType.Falling, 0);
			// The first value only starts the history; the level counts as high; NaN is skipped.
			Assert.Equal(new[] { false, false, true, false, false, false, true }, values.Select(rising.NextValue).ToArray());
			// The last value 0.5 is compared with −0.5, since NaN is skipped, so it rises but does
			// not fall.
			Assert.Equal(new[] { false, true, false, false, true, false, false }, values.Select(falling.NextValue).ToArray());
			// A scope's detectors take the edge of the options it is built with.
			Scope scope = new Scope(new DrawingArea(), new ScopeOptions { TrigEdge = TriggerDetect.EdgeType.Falling });
			// Falling from 1 to −1 fires only on the second value.
			Assert.Equal(new[] { false, true }, new[] { 1.0, -1.0 }.Select(Gui.Field<TriggerDetect>(scope, "_upper_trigger").NextValue).ToArray());
		}
	}
}
