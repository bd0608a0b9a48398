/*
 * Runs the fault report and live measurement pages through the main window's own handlers while
 * connected, checking both what shows on screen and what the drives hold. Helpers pick a drive by
 * its button and wait for the window to switch to it. They push a drive's clamp event forward by
 * editing the device's private clock marks, and read counts and red text from the report buffer.
 * Other helpers walk the two parameter lists, read sample times, and fake a drop or a right-click
 * menu choice with real GTK selection data and button events. Results that arrive with later polls
 * are awaited through Gui.Pump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using Insight;
using LanviVel;
using LanviVel.GUI;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The fault report and live measurement jobs (26-35), run on the demo adapter through the
	/// main window as a user runs them.
	/// </summary>
	[Collection("Gtk")]
	public class MeasurementTests
	{
		static GateDrive Select(MainWindow win, int port, int page)
		{
			// The drive is chosen by toggling its button, named "gatedrive" plus its IPv6 address,
			// just as a click would.
			ButtonBox box = Gui.Field<ButtonBox>(win, "vbuttonbox1");
			string ip = PIAdapter.Instance.GateDrives.First(g => g.PortNumber == port).IPv6Address;
			((ToggleButton)box.Children.First(b => b.Name == "gatedrive" + ip)).Active = true;
			// Selection reaches _gd through the window's handlers, so the test waits until it
			// holds the drive on this port before going on.
			Assert.True(Gui.Pump(() => Gui.Field<GateDrive>(win, "_gd")?.PortNumber == port));
			// The page is set only after _gd holds the new drive, so it is filled from that drive.
			Gui.Field<Notebook>(win, "gdConfigNotebook").CurrentPage = page;
			return Gui.Field<GateDrive>(win, "_gd");
		}

		/// <summary>
		/// Lets the demo device's clock run on: the drive on port sees its clamp event come due
		/// seconds earlier.
		/// </summary>
		static void ClampsDue(int port, int seconds)
		{
			// The array is indexed by port, so port 0 reaches the first entry of the static
			// _drives field.
			object drive = ((Array)typeof(SCPI.Dummy).GetField("_drives", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).GetValue(port);
			DateTime[] marks = (DateTime[])drive.GetType().GetField("EvMark").GetValue(drive);
			// Moving the mark back by the given seconds has the same effect as that much time
			// passing on the device.
			marks[2] = marks[2].AddSeconds(-seconds);
		}

		/// <summary>The first text shown in red in the report.</summary>
		static string FirstRed(TextBuffer buf)
		{
			TextTag tag = buf.TagTable.Lookup("new_event");
			TextIter start = buf.StartIter;
			// The first toggle from the buffer's start is where the tagged run begins, and the
			// next toggle is where it ends; with no tagged text both moves run to the end and the
			// result is empty.
			start.ForwardToTagToggle(tag);
			TextIter end = start;
			end.ForwardToTagToggle(tag);
			return buf.GetText(start, end, false).Trim();
		}

		/// <summary>The count of the first report line for the event (counts since the last reset).</summary>
		static int Count(TextBuffer buf, string ev)
		{
			// The split takes only the field after the first colon, and Int32.Parse ignores the
			// spaces around it, so "  Clamps: 4" gives 4. If no line names the event, First
			// throws.
			return Int32.Parse(buf.Text.Split('\n').First(l => l.Trim().StartsWith(ev + ":")).Split(':')[1]);
		}

		[Fact]
		public void NewFaultsFlashUntilClearedAndCountersResetOnTheDrive()
		{
			AdapterTests.Connected(win => {
				Select(win, 0, DeviceNotebook.ConfigPage);
				TextBuffer buf = Gui.Field<TextView>(win, "evsumm_tv").Buffer;
				Label tab = Gui.Field<Label>(win, "faultrepLabel");
				Assert.True(Gui.Pump(() => buf.Text.Contains("Counts since last reset")));
				// Count reads the first matching line, so the baseline is the count since the last
				// reset.
				int clamps = Count(buf, "Clamps");

				ClampsDue(0, 121);
				ClampsDue(2, 121);
				// The new count is awaited because it only reaches the report with a later poll.
				Assert.True(Gui.Pump(() => Count(buf, "Clamps") >= clamps + 2), "the report shows the new count");
				// The newest count is the first text tagged new_event, so it is the first thing
				// shown in red.
				Assert.Equal(Count(buf, "Clamps").ToString(), FirstRed(buf));
				// A flash means the tab's markup gains red and then loses it again, so both waits
				// have to succeed in turn.
				Assert.True(Gui.Pump(() => tab.LabelProp.Contains("red")) && Gui.Pump(() => !tab.LabelProp.Contains("red")), "the tab flashes");
				GdInfo other = Gui.Field<Dictionary<string, GdInfo>>(win, "_gd_infos")[PIAdapter.Instance.GateDrives.First(g => g.PortNumber == 2).IPv6Address];
				// Drive 2 is not the one shown, so its new fault is signalled only by its button's
				// Toggle state flipping.
				Assert.True(Gui.Pump(() => other.Toggle) && Gui.Pump(() => !other.Toggle), "the other drive's button flashes");

				Gui.Call(win, "OnEvsummClearNewActionActivated", null, EventArgs.Empty);
				// Once Clear New has run, the first red run is just the word red, so no count is
				// flagged any longer.
				Assert.Equal("red", FirstRed(buf));
				Assert.True(Gui.Pump(() => Gui.Field<System.Timers.Timer>(win, "_fr_toggle_timer") == null && tab.LabelProp == "<span>Fault Report</span>"), "the flash stops");

				// The confirmation dialog is answered Yes by a handler set up before the action
				// opens it.
				Gui.OnDialog<MessageDialog>(d => d.Respond(ResponseType.Yes));
				Gui.Call(win, "OnEvsummClearAction1Activated", null, EventArgs.Empty);
				// The clear action stays insensitive from the request until the drive's counters
				// have been read back.
				Assert.False(Gui.Field<Gtk.Action>(win, "evsumm_clearAction1").Sensitive);
				// Both conditions must hold together: the count reads zero, and the action is
				// sensitive again because the readback has finished.
				Assert.True(Gui.Pump(() => Count(buf, "Clamps") == 0 && Gui.Field<Gtk.Action>(win, "evsumm_clearAction1").Sensitive), "the drive's counters read back zero");

				ClampsDue(0, 121);
				// A non-null _fr_toggle_timer means the flash has started again.
				Assert.True(Gui.Pump(() => Gui.Field<System.Timers.Timer>(win, "_fr_toggle_timer") != null), "a new fault flashes again");
			});
			// the disconnect ends the flash of the dropped drive
			Assert.Null(Gui.Field<System.Timers.Timer>(Gui.Win, "_fr_toggle_timer"));
			Assert.Equal("<span>Fault Report</span>", Gui.Field<Label>(Gui.Win, "faultrepLabel").LabelProp);
			// with no drive selected Clear New has nothing to clear
			Gui.Call(Gui.Win, "OnEvsummClearNewActionActivated", null, EventArgs.Empty);
		}

		[Fact]
		public void FaultReportExportsAsTextAndCsv()
		{
			AdapterTests.Connected(win => {
				GateDrive gd = Select(win, 1, DeviceNotebook.FaultReportPage);
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);

				// A .log name is chosen so the assertion shows that the text export writes
				// report.txt in its place.
				Gui.ChooseFile(Path.Combine(dir, "report.log"));
				Gui.Call(win, "OnEvsummExportTextActivated", null, EventArgs.Empty);
				string text = File.ReadAllText(Path.Combine(dir, "report.txt"));
				Assert.Contains("Fault Report for Gate Drive Serial Number \"" + gd.SerialNumber + "\"", text);
				Assert.Contains("Counts since factory configuration:", text);

				// With no extension chosen, the CSV export adds .csv itself.
				Gui.ChooseFile(Path.Combine(dir, "report"));
				Gui.Call(win, "OnEvsummExportCSVActivated", null, EventArgs.Empty);
				string[] csv = File.ReadAllLines(Path.Combine(dir, "report.csv"));
				Assert.Equal("Name, Count, Count Since Factory Configuration", csv[0]);
				GateDriveEvent undervolt = gd.EventSummary.Events.First(e => e.Name == "undervolt");
				// Each event row holds its long name, its count since reset and its lifetime
				// count, separated by a comma and a space.
				Assert.Contains(undervolt.LongName + ", " + undervolt.Count + ", " + undervolt.LifetimeCount, csv);
				Directory.Delete(dir, true);
			});
		}

		static List<string> Rows(TreeView tv)
		{
			List<string> rows = new List<string>();
			// Returning false from the Foreach callback keeps the walk going over every row.
			tv.Model.Foreach((m, p, i) => {
				// Only the live list's model has a drive in column 2; rows from the inactive list
				// get no port prefix.
				GateDrive gd = m.NColumns > 2 ? (GateDrive)m.GetValue(i, 2) : null;
				// A live row reads like "0 Board Temperature", with the port and a space before
				// the name.
				rows.Add((gd != null ? gd.PortNumber + " " : "") + ((CoAPResource)m.GetValue(i, 0)).FriendlyName);
				return false;
			});
			return rows;
		}

		static void SelectParam(MainWindow win, string name)
		{
			TreeView tv = Gui.Field<TreeView>(win, "measparamTreeview");
			tv.Model.Foreach((m, p, i) => {
				// The walk visits every row, so any row with this friendly name gets selected.
				if (((CoAPResource)m.GetValue(i, 0)).FriendlyName == name) {
					tv.Selection.SelectPath(p);
				}
				return false;
			});
		}

		static DateTime Sampled(TreeView tv, int row)
		{
			TreeIter it;
			// IterNthChild with no parent picks the top-level row at this index.
			tv.Model.IterNthChild(out it, row);
			CoAPCapParams p = (CoAPCapParams)tv.Model.GetValue(it, 1);
			// A row with no parameters yet gives MinValue, so a test waiting for any value greater
			// than MinValue is waiting for the first sample.
			return p == null ? DateTime.MinValue : p.CurrentValue.Timestamp;
		}

		/// <summary>Drops payload on the list at the top of row, as a drag from the other list does.</summary>
		static void Drop(MainWindow win, TreeView tv, string payload, int row)
		{
			Gdk.Rectangle area = tv.GetCellArea(new TreePath(new[] { row }), tv.Columns[0]);
			int x, y;
			// The cell area is in bin-window coordinates, but the handler takes widget ones; the
			// point sits one pixel below the row's top, in its upper half.
			tv.ConvertBinWindowToWidgetCoords(area.X + 2, area.Y + 1, out x, out y);
			// The payload is passed through a private clipboard so that the handler gets real
			// selection data, as it would from a drag.
			Clipboard cb = Clipboard.Get(Gdk.Atom.Intern("MEASUREMENT_DROP", false));
			cb.Text = payload;
			bool done = false;
			cb.RequestContents(Gdk.Atom.Intern("UTF8_STRING", false), (c, data) => {
				DragDataReceivedArgs args = new DragDataReceivedArgs();
				// The arguments follow the drag-data-received signal: context, x, y, selection
				// data, info and time.
				args.Args = new object[] { null, x, y, data, 1u, 0u };
				Gui.Call(win, "OnmeasTreeViewDragDataReceived", tv, args);
				done = true;
			});
			// The contents come back in a callback, so the test waits until the handler has run.
			Assert.True(Gui.Pump(() => done));
		}

		/// <summary>Right-clicks row and picks item of the menu that opens.</summary>
		static void MenuItem(MainWindow win, TreeView tv, int row, string item)
		{
			Gdk.Rectangle area = tv.GetCellArea(new TreePath(new[] { row }), tv.Columns[0]);
			// A GdkEventButton (LP64 layout): window at 8, x and y at 24 and 32, button at 52.
			Gdk.EventButton click = new Gdk.EventButton(Gdk.EventHelper.New(Gdk.EventType.ButtonPress).Handle);
			Marshal.Copy(new double[] { area.X + 2, area.Y + 2 }, 0, click.Handle + 24, 2);
			// Button 3 makes the press a right-click.
			Marshal.WriteInt32(click.Handle, 52, 3);
			ButtonPressEventArgs args = new ButtonPressEventArgs();
			args.Args = new object[] { click };
			Gui.Call(win, "MeasurementTVButtonHndler", tv, args);

			// A popup menu sits in a toplevel window of its own, so the open menu is found among
			// the toplevels.
			Menu menu = Gtk.Window.ListToplevels().Select(w => w.Child).OfType<Menu>().First(m => m.Visible);
			// The menu starts with the row's name, with its port prefix removed by Substring(2),
			// followed by a separator that has no label and reads as empty, then the two actions.
			Assert.Equal(new[] { Rows(tv)[row].Substring(2), "", "Reset Min/Max", "Remove" },
				menu.Children.Select(c => (c as Bin)?.Child is Label l ? l.Text : "").ToArray());
			Gtk.MenuItem chosen = menu.Children.OfType<Gtk.MenuItem>().First(c => (c.Child as Label)?.Text == item);
			// GTK hands a click only to a widget whose window shows.
			Marshal.WriteIntPtr(click.Handle, 8, chosen.GdkWindow.Handle);
			// The press is delivered straight to the item, and the menu is then closed so the next
			// right-click opens a fresh one.
			chosen.ProcessEvent(click);
			menu.Popdown();
		}

		[Fact]
		public void LiveMeasurementsAddedByButtonDropAndMenuUpdateEveryPoll()
		{
			AdapterTests.Connected(win => {
				// The window is shown so that the tree views are laid out and the menu items get
				// windows, which Drop and MenuItem both need.
				win.Show();
				GateDrive gd = Select(win, 0, DeviceNotebook.MeasurementsPage);
				TreeView live = Gui.Field<TreeView>(win, "measurementTreeView");
				TreeView inactive = Gui.Field<TreeView>(win, "measparamTreeview");

				SelectParam(win, "Board Temperature");
				Gui.Call(win, "OnAddMeasButtonClicked", null, EventArgs.Empty);
				// Adding a parameter moves it from the inactive list to the live list, under the
				// drive's port.
				Assert.Equal(new[] { "0 Board Temperature" }, Rows(live));
				Assert.DoesNotContain("Board Temperature", Rows(inactive));
				Assert.True(Gui.Pump(() => Sampled(live, 0) > DateTime.MinValue));
				DateTime first = Sampled(live, 0);
				Assert.True(Gui.Pump(() => Sampled(live, 0) > first), "the value updates with the next poll");

				// Dropped on the top half of the first row, it goes before it.
				SelectParam(win, "Supply Voltage");
				Drop(win, live, "Supply Voltage," + gd.IPv6Address, 0);
				// The payload names the parameter and the drive by its IPv6 address, separated by
				// a comma.
				Assert.Equal(new[] { "0 Supply Voltage", "0 Board Temperature" }, Rows(live));
				Assert.True(Gui.Pump(() => Sampled(live, 0) > DateTime.MinValue));

				MenuItem(win, live, 1, "Reset Min/Max");
				Assert.True(Gui.Pump(() => Gui.Field<Label>(win, "InfoLabel").Text == "Measurements were reset successfully"), "the drive resets min/max");
				// Remove puts the parameter back in the inactive list.
				MenuItem(win, live, 0, "Remove");
				Assert.Equal(new[] { "0 Board Temperature" }, Rows(live));
				Assert.Contains("Supply Voltage", Rows(inactive));

				Gui.Field<Gtk.Action>(win, "clearmeasAction").Activate();
				Assert.Empty(Rows(live));
				Assert.Empty(gd.LiveMeasurements);

				// A leaf named like a folder above it is still the leaf.
				Assert.Equal("/m/t/t", Assert.Single(new CoAPResourceDB("</m/t/t>;if=\"cap_param\"", gd).Measurements).FullPath);
			});
		}

		[Fact]
		public void SelectionSavedAndLoadedAndLogGrowsEachPoll()
		{
			AdapterTests.Connected(win => {
				TreeView live = Gui.Field<TreeView>(win, "measurementTreeView");
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				GateDrive gd0 = Select(win, 0, DeviceNotebook.MeasurementsPage);
				SelectParam(win, "Board Temperature");
				Gui.Call(win, "OnAddMeasButtonClicked", null, EventArgs.Empty);
				GateDrive gd1 = Select(win, 1, DeviceNotebook.MeasurementsPage);
				SelectParam(win, "Vce(Off)");
				Gui.Call(win, "OnAddMeasButtonClicked", null, EventArgs.Empty);
				string[] chosen = { "0 Board Temperature", "1 Vce(Off)" };
				// Live rows keep the order in which they were added, across drives.
				Assert.Equal(chosen, Rows(live));

				string mes = Path.Combine(dir, "sel.mes");
				Gui.ChooseFile(mes);
				Gui.Field<Gtk.Action>(win, "savemeasAction").Activate();
				Gui.Field<Gtk.Action>(win, "clearmeasAction").Activate();
				Assert.Empty(Rows(live));
				Gui.ChooseFile(mes);
				Gui.Field<Gtk.Action>(win, "loadmeasAction").Activate();
				Assert.Equal(chosen, Rows(live));
				// Loading puts each parameter back on its drive, taking it out of that drive's
				// inactive list.
				Assert.DoesNotContain("Vce(Off)", Rows(Gui.Field<TreeView>(win, "measparamTreeview")));
				// a save that fails says so
				Gui.ChooseFile("/proc/sel.mes");
				Gui.Field<Gtk.Action>(win, "savemeasAction").Activate();
				Assert.Equal("Measurements save to file failed", Gui.Field<Label>(win, "InfoLabel").Text);

				// so does a log that can't be opened
				Gui.ChooseFile("/proc/m.log");
				Gui.Call(win, "OnStartMeasLogActionActivated", null, EventArgs.Empty);
				Assert.StartsWith("Opening log file failed", Gui.Field<Label>(win, "InfoLabel").Text);
				string log = Path.Combine(dir, "m.log");
				Gui.ChooseFile(log);
				Gui.Field<Gtk.Action>(win, "startMeasLogAction").Activate();
				// The log label is visible while logging is running.
				Assert.True(Gui.Field<Label>(win, "measlogLabel").Visible);
				DateTime t = Sampled(live, 0);
				// Each pass waits for a newer sample, so the log covers at least three polls.
				for (int i = 0; i < 3; i++) {
					Assert.True(Gui.Pump(() => Sampled(live, 0) > t));
					t = Sampled(live, 0);
				}
				Gui.Field<Gtk.Action>(win, "stopMeasLogAction").Activate();
				string[] lines = File.ReadAllLines(log);
				Assert.Equal("Timestamp, Port, Gate drive, Name, Value, Units", lines[0]);
				// The long date of the timestamp has commas of its own: fields count from the end.
				List<string> values = lines.Skip(1).Select(l => l.Split(new[] { ", " }, StringSplitOptions.None)).Select(f => String.Join(", ", f, f.Length - 5, 3)).ToList();
				Assert.True(values.Count >= 6, "a line per value for each of three polls");
				// Each poll writes one line for each of the two live measurements, so each takes
				// half of the lines.
				Assert.Equal(values.Count / 2, values.Count(v => v == "0, " + gd0.Name + ", Board Temperature"));
				Assert.Equal(values.Count / 2, values.Count(v => v == "1, " + gd1.Name + ", Vce(Off)"));

				// Remove takes the selected row off its own drive, though another drive is shown
				live.Selection.SelectPath(new TreePath(new[] { 0 }));
				Gui.Call(win, "OnRmMeasButtonClicked", null, EventArgs.Empty);
				Assert.Equal(new[] { "1 Vce(Off)" }, Rows(live));
				Assert.Empty(gd0.LiveMeasurements);
				Assert.Single(gd1.LiveMeasurements);
				Assert.Single(Rows(Gui.Field<TreeView>(win, "measparamTreeview")), "Board Temperature");

				Gui.Field<Gtk.Action>(win, "clearmeasAction").Activate();
				Directory.Delete(dir, true);
			});
		}

		[Fact]
		public void AdcHoldTimeWrittenAndReadBack()
		{
			AdapterTests.Connected(win => {
				GateDrive gd = Select(win, 2, DeviceNotebook.MeasurementsPage);
				SpinButton spin = Gui.Field<SpinButton>(win, "adc_hold_spin");
				Label info = Gui.Field<Label>(win, "InfoLabel");
				int old = gd.AdcHoldTime;
				spin.Value = old + 5;
				Assert.True(Gui.Pump(() => info.Text == "Measurement sample point set"));

				// The refresh reads the drive's settings back; the toolbar becomes sensitive again
				// once that has finished.
				Gui.Call(win, "OnAboutRefreshActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => Gui.Field<Toolbar>(win, "aboutToolbar").Sensitive));
				Assert.Equal(old + 5, gd.AdcHoldTime);
				spin.Value = old;
				// The old value is written back so that the drive keeps its setting for later
				// tests.
				Assert.True(Gui.Pump(() => gd.AdcHoldTime == old));
			});
		}
	}
}
