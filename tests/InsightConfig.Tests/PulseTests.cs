/*
 * Drives the Pulse Generator page of the main window through its private fields, inside
 * AdapterTests.Connected, and checks each result two ways: by querying a fresh SCPI.Dummy for what
 * reached the device, and by sampling pixels of the drawn diagrams. Values are polled with
 * Gui.Pump rather than read once, so a check waits until the device holds the value or the timeout
 * passes. Being in the Gtk collection, the tests run one after another on GTK's thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Gtk;
using Insight;
using LanviVel.GUI;
using LanviVel.PWM;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The pulse generator jobs (36-41), run on the demo adapter's Pulse Generator page as a user
	/// runs them; what reached the adapter is read back from the demo device.
	/// </summary>
	[Collection("Gtk")]
	public class PulseTests
	{
		/// <summary>Asks the demo device, as the adapter's own SCPI shell would answer.</summary>
		static string Device(string query)
		{
			SCPI.Dummy d = new SCPI.Dummy();
			d.Send(query);
			return d.Receive();
		}

		static bool DeviceHolds(string query, double us)
		{
			// The reply is in seconds and is scaled to µs, e.g. "1e-05" gives 10; the invariant
			// culture keeps that parse independent of the locale. The check is retried until it
			// holds or the default 20 s pass.
			return Gui.Pump(() => Math.Abs(Double.Parse(Device(query), CultureInfo.InvariantCulture) * 1e6 - us) < 1e-6);
		}

		static void PulsePage(MainWindow win)
		{
			win.Show();
			Gui.Field<Notebook>(win, "gdConfigNotebook").CurrentPage = DeviceNotebook.PulsePage;
			// Runs the main loop for 200 ms so the page can finish showing before anything is read
			// from it.
			Gui.Pump(() => false, 200);
		}

		/// <summary>Selects a row of the port's table, which opens its value; types value and Enter.</summary>
		static void Edit(MainWindow win, int port, int row, string value)
		{
			TreeView tv = Gui.Field<TreeView[]>(win, "_pwm_tvs")[port];
			// Clearing first makes selecting the row a change even when that row was already
			// selected.
			tv.Selection.UnselectAll();
			tv.Selection.SelectPath(new TreePath(new[] { row }));
			Entry entry = null;
			// The editor appears as an Entry child of the tree view once editing starts.
			Assert.True(Gui.Pump(() => (entry = tv.Children.OfType<Entry>().FirstOrDefault()) != null), "the value opens for editing");
			entry.Text = value;
			entry.Activate();
			// Lets the committed value be processed before the next edit.
			Gui.Pump(() => false, 100);
		}

		static Gtk.ComboBox Combo(MainWindow win, int port)
		{
			return Gui.Field<Gtk.ComboBox[]>(win, "_pwm_combos")[port];
		}

		/// <summary>
		/// Port 0 a double-pulse master (10 µs on, 20 µs off, 5 µs on), port 1 its slave (2 µs after
		/// the master's first pulse, 16 µs on), at a 100 µs period.
		/// </summary>
		static void DefineMasterSlave(MainWindow win)
		{
			// With units index 0 and a value of 100, the device must report a 100 µs period
			// further down.
			Gui.Field<Gtk.ComboBox>(win, "pwm_period_units_combo").Active = 0;
			Gui.Field<SpinButton>(win, "pwm_period_spin").Value = 100;
			Combo(win, 0).Active = 3;
			// The slave entry is found by its text, not by a fixed index.
			Combo(win, 1).Active = LanviVel.PWM.ComboBox.GetEntries(Combo(win, 1)).IndexOf("Port 1 Slave Pulse (Port 0)");
			// Port 0 rows 1 to 3 take the first on time, the off time and the second on time; port
			// 1 rows 0 and 1 take the delay and the width.
			Edit(win, 0, 1, "10");
			Edit(win, 0, 2, "20");
			Edit(win, 0, 3, "5");
			Edit(win, 1, 0, "2");
			Edit(win, 1, 1, "16");
		}

		/// <summary>Whether the pulse line is high at time t of the visible span of the port's diagram.</summary>
		static bool High(MainWindow win, int port, double t_us)
		{
			Gui.Pump(() => false, 200);
			DrawingArea da = Gui.Field<DrawingArea[]>(win, "_pwm_das")[port];
			double span = Gui.Field<SpinButton>(win, "pwm_spin_max").Value - Gui.Field<SpinButton>(win, "pwm_spin_min").Value;
			int w = da.Allocation.Width, h = da.Allocation.Height;
			// Samples one pixel at x = w * t / span and 2/25 of the height, which treats the view
			// as starting at 0; e.g. w = 385, span 38.5 and t = 5 give x = 50.
			Gdk.Pixbuf pb = Gdk.Pixbuf.FromDrawable(da.GdkWindow, da.Colormap, (int)(w * t_us / span), (int)(h / 25.0 * 2.0), 0, 0, 1, 1);
			byte[] px = new byte[3];
			System.Runtime.InteropServices.Marshal.Copy(pb.Pixels, px, 0, 3);
			// Pixbuf bytes are RGB, so high means strong blue with little red.
			return px[2] > 180 && px[0] < 100;
		}

		[Fact]
		public void PulsesDefinedShowInTheDiagramAndReachTheAdapter()
		{
			AdapterTests.Connected(win => {
				PulsePage(win);
				Gtk.Action go = Gui.Field<Gtk.Action>(win, "GoPulseAction");
				Assert.False(go.Sensitive);
				DefineMasterSlave(win);

				Assert.True(DeviceHolds("SOURce:PULSe:PERiod?", 100));
				Assert.True(DeviceHolds("SOURce:PULSe0:WIDTh?", 10));
				// 30 is the first pulse's 10 µs plus the 20 µs gap.
				Assert.True(DeviceHolds("SOURce:PULSe0:DOUBle:DELay?", 30));
				Assert.True(DeviceHolds("SOURce:PULSe0:DOUBle:WIDTh?", 5));
				Assert.True(DeviceHolds("SOURce:PULSe1:DELay?", 12), "the slave starts 2 µs after the master's first pulse");
				Assert.True(DeviceHolds("SOURce:PULSe1:WIDTh?", 16));
				Assert.True(go.Sensitive);

				// The view spans 1.1 times the longest pulse (35 µs); zooming to 20 µs spreads it.
				Assert.Equal(38.5, Gui.Field<SpinButton>(win, "pwm_spin_max").Value, 6);
				// Master high at 5 (pulse 0–10), low at 20 (gap 10–30) and high at 32 (30–35);
				// slave high at 20 (12–28).
				Assert.True(High(win, 0, 5) && !High(win, 0, 20) && High(win, 0, 32) && High(win, 1, 20));
				Gui.Field<SpinButton>(win, "pwm_spin_max").Value = 20;
				// With a 20 µs span, 17 lies in the master's gap and 5 is before the slave starts
				// at 12.
				Assert.True(High(win, 0, 5) && !High(win, 0, 17) && !High(win, 1, 5));
				Gui.Field<Gtk.Action>(win, "resetPulseViewAction").Activate();
				// Resetting restores the 38.5 µs span, which brings 32 back into view.
				Assert.True(High(win, 0, 32));

				// An invalid duration is refused and the pulse keeps its own.
				string refused = null;
				// The handler is set before the edit because the refusal dialog runs modally.
				Gui.OnDialog<MessageDialog>(d => { refused = d.Text; d.Respond(ResponseType.Ok); });
				Edit(win, 1, 1, "90000000");
				Assert.True(Gui.Pump(() => refused != null));
				Assert.Contains("outside of allowed range", refused);
				Assert.Equal(16, PIAdapter.Instance.Pulses[1].Get(Pulse.Param.OnTime1));

				// A combo with no active entry names no port.
				Gtk.ComboBox none = Gtk.ComboBox.NewText();
				// Both calls run, since the first returns false, and each must refuse the empty
				// combo.
				Assert.False(LanviVel.PWM.ComboBox.GetPort(none, out int port) || LanviVel.PWM.ComboBox.GetSlaveMaster(none, out _, out _));
				Assert.Equal(-1, port);
			});
		}

		[Fact]
		public void StartStopAndSingleShot()
		{
			AdapterTests.Connected(win => {
				PulsePage(win);
				Combo(win, 2).Active = 1;
				Edit(win, 2, 1, "3");
				Gtk.Action go = Gui.Field<Gtk.Action>(win, "GoPulseAction");
				Gtk.Action stop = Gui.Field<Gtk.Action>(win, "StopPulseAction");
				// Go becomes sensitive only once a pulse is defined.
				Assert.True(Gui.Pump(() => go.Sensitive));

				go.Activate();
				// 9.9e+37 is SCPI's infinity, i.e. the pulses repeat without end.
				Assert.True(Gui.Pump(() => Device("SOURce:PULSe?") == "ON" && Device("SOURce:PULSe:COUNt?") == "9.9e+37"));
				Assert.True(stop.Sensitive);
				// The port's combo is locked while pulses run.
				Assert.False(Combo(win, 2).Sensitive);
				stop.Activate();
				Assert.True(Gui.Pump(() => Device("SOURce:PULSe?") == "OFF"));
				Assert.True(go.Sensitive && Combo(win, 2).Sensitive);

				Gui.Field<Gtk.Action>(win, "SSPulseAction").Activate();
				Assert.True(Gui.Pump(() => Device("SOURce:PULSe?") == "ON" && Device("SOURce:PULSe:COUNt?") == "1"));
				Gui.Call(win, "OnStopPulseActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => Device("SOURce:PULSe?") == "OFF"));
			});
		}

		[Fact]
		public void PulseSetSavedLoadedAndCleared()
		{
			AdapterTests.Connected(win => {
				PulsePage(win);
				DefineMasterSlave(win);
				string pul = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pul");
				// The file is chosen ahead of the action because the chooser opens modally.
				Gui.ChooseFile(pul);
				Gui.Field<Gtk.Action>(win, "SavePulseAction").Activate();

				Gui.Field<Gtk.Action>(win, "clearAction").Activate();
				Assert.All(Gui.Field<Gtk.ComboBox[]>(win, "_pwm_combos"), c => Assert.Equal(0, c.Active));
				Assert.All(PIAdapter.Instance.Pulses, p => Assert.Equal(Pulse.Type.Disabled, p.GetPulseType()));
				Assert.True(DeviceHolds("SOURce:PULSe0:WIDTh?", 0) && DeviceHolds("SOURce:PULSe1:WIDTh?", 0));
				// Clearing resets the period to 500000 µs.
				Assert.True(DeviceHolds("SOURce:PULSe:PERiod?", 500000));
				Assert.False(Gui.Field<Gtk.Action>(win, "GoPulseAction").Sensitive);

				Gui.ChooseFile(pul);
				Gui.Field<Gtk.Action>(win, "LoadPulseAction").Activate();
				Assert.Equal(3, Combo(win, 0).Active);
				Assert.Equal("Port 1 Slave Pulse (Port 0)", Combo(win, 1).ActiveText);
				// Loading rebuilds the master–slave map, with port 1 as port 0's slave.
				Assert.Equal(new[] { 1 }, Gui.Field<System.Collections.Generic.List<int>[]>(win, "_master_slaves")[0]);
				Assert.Equal(100, Gui.Field<SpinButton>(win, "pwm_period_spin").Value, 6);
				Assert.True(DeviceHolds("SOURce:PULSe:PERiod?", 100));
				Assert.True(DeviceHolds("SOURce:PULSe0:DOUBle:WIDTh?", 5) && DeviceHolds("SOURce:PULSe1:DELay?", 12));
				Assert.True(Gui.Pump(() => Gui.Field<Gtk.Action>(win, "GoPulseAction").Sensitive), "the loaded set can be started");
				File.Delete(pul);
			});
		}
	}
}
