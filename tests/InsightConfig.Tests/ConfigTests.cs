/*
 * Exercises gate-drive configuration jobs through the main window on the demo adapter: reading,
 * editing, undo and redo, applying to one or to all compatible drives, files, names, NTC and Rg
 * tables, and UFM export and import. A handler registered once in the static constructor counts
 * every event the workers raise. Tests read a count before acting and then Await a higher one,
 * because the counts are never reset between tests. Connected wraps AdapterTests.Connected so that
 * leftover edits are dropped before the disconnect. Reconnect proves that values outlive a fresh
 * scan. The last tests call the configuration, file-system and encryption types directly, without
 * the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Gtk;
using Insight;
using InsightConfig;
using LanviVel.GUI;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The gate-drive configuration jobs (12-24), run on the demo adapter through the main window
	/// as a user runs them, and the rules they rest on.
	/// </summary>
	[Collection("Gtk")]
	public class ConfigTests
	{
		const string Desat = "Desaturation threshold";
		/// <summary>
		/// Keyed by event kind and shared by all tests in the class; it is locked because events
		/// arrive on worker threads.
		/// </summary>
		static readonly Dictionary<Insight.Event.Values, int> _seen = new Dictionary<Insight.Event.Values, int>();

		static ConfigTests()
		{
			// Registered in the static constructor so that exactly one handler exists, however
			// many tests run.
			Insight.Event.RegisterHandler((ev, info) => {
				lock (_seen) {
					_seen[ev] = Seen(ev) + 1;
				}
			});
		}

		/// <summary>How often the workers have raised ev.</summary>
		static int Seen(Insight.Event.Values ev)
		{
			lock (_seen) {
				return _seen.TryGetValue(ev, out int n) ? n : 0;
			}
		}

		static void Await(Insight.Event.Values ev, int seen)
		{
			// Waits until the count passes the baseline; with seen = 4 it returns once the fifth
			// event of that kind has been raised.
			Assert.True(Gui.Pump(() => Seen(ev) > seen), ev + " is raised");
			// A condition that never holds makes the pump run for the whole 100 ms, so that UI
			// work queued by the event is done before the caller continues.
			Gui.Pump(() => false, 100);
		}

		/// <summary>
		/// Runs body connected to the demo adapter; edits it leaves unapplied are dropped at the end.
		/// </summary>
		static void Connected(Action<MainWindow> body)
		{
			AdapterTests.Connected(win => {
				try {
					body(win);
				} finally {
					// This inner finally runs before the outer one disconnects, so the answer to
					// the unsaved-edits prompt is in place before that prompt can appear.
					if ((bool)Gui.Call(win, "AreAnyConfigsChanged")) {
						Gui.OnDialog<MessageDialog>(d => d.Respond(ResponseType.Ok));
					}
				}
			});
		}

		static void Reconnect(MainWindow win)
		{
			// Pending edits would make the disconnect ask about them, so the caller must have
			// applied or reverted everything first.
			Assert.False((bool)Gui.Call(win, "AreAnyConfigsChanged"));
			Gui.Call(win, "OnDisconnectActionActivated", null, EventArgs.Empty);
			Assert.True(Gui.Pump(() => GDButtons(win).Count == 0));
			Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
			Assert.True(Gui.Pump(() => GDButtons(win).Count == 3));
		}

		static List<ToggleButton> GDButtons(MainWindow win)
		{
			// Unlike AdapterTests, only toggle buttons are taken, because callers read their
			// Active state.
			return Gui.Field<ButtonBox>(win, "vbuttonbox1").Children.OfType<ToggleButton>().Where(b => b.Name.Contains("gatedrive")).ToList();
		}

		static string Label(ToggleButton b)
		{
			// The first label in the button's box holds the name; tests look in it for "red" to
			// see whether there are unapplied edits.
			return ((VBox)b.Child).Children.OfType<Label>().First().LabelProp;
		}

		static GateDrive Select(MainWindow win, int port)
		{
			win.Show();
			string ip = PIAdapter.Instance.GateDrives.First(g => g.PortNumber == port).IPv6Address;
			// Drive buttons are named "gatedrive" followed by the drive's IPv6 address, so the
			// port is first mapped to its address.
			GDButtons(win).First(b => b.Name == "gatedrive" + ip).Active = true;
			// Loading the selected drive is asynchronous; the wait ends only when _gd is the drive
			// on the requested port.
			Assert.True(Gui.Pump(() => Gui.Field<GateDrive>(win, "_gd")?.PortNumber == port));
			Gui.Field<Notebook>(win, "gdConfigNotebook").CurrentPage = DeviceNotebook.ConfigPage;
			return Gui.Field<GateDrive>(win, "_gd");
		}

		static TreeView Tree(MainWindow win)
		{
			return Gui.Field<TreeView>(win, "treeview1");
		}

		static string Shown(MainWindow win, string descr)
		{
			TreeIter it;
			Assert.True(CfgTreeView.FindEntryByDescr(Tree(win).Model, descr, out it));
			// Column 1 of the configuration tree holds the value text exactly as it is displayed.
			return (string)Tree(win).Model.GetValue(it, 1);
		}

		static double Value(GateDrive gd, string descr)
		{
			return gd.Config.Params.First(p => p.Description == descr).Value;
		}

		/// <summary>
		/// Activates the row and types the text into the cell editor, as the user does.
		/// </summary>
		static void Edit(MainWindow win, string descr, string text)
		{
			TreeView tv = Tree(win);
			TreeIter it;
			Assert.True(CfgTreeView.FindEntryByDescr(tv.Model, descr, out it));
			tv.Selection.SelectIter(it);
			// The row-activate event is raised directly, the same path a double-click takes, which
			// opens the cell editor on the selected row.
			Insight.Event.RaiseEvent(Insight.Event.Values.Treeview_ROWACTIVE, null);
			Entry entry = null;
			// The editor is an Entry that appears as a child of the tree view only while a cell is
			// being edited.
			Assert.True(Gui.Pump(() => (entry = tv.Children.OfType<Entry>().FirstOrDefault()) != null), "the value cell is being edited");
			entry.Text = text;
			entry.Activate();
			// Activating the entry commits the text; the pump then lets validation and any dialog
			// it opens run.
			Gui.Pump(() => false, 200);
		}

		static bool Sensitive(MainWindow win, string name)
		{
			object o = Gui.Field<object>(win, name);
			// A named field may be either a Gtk.Action or a widget, and both carry their own
			// Sensitive flag.
			return (o is Gtk.Action a) ? a.Sensitive : ((Widget)o).Sensitive;
		}

		/// <summary>
		/// Waits for the next configuration write, after which the window is sensitive again.
		/// </summary>
		static void AwaitWrite(MainWindow win, int writes)
		{
			Await(Insight.Event.Values.CfgWrite_OK, writes);
			// The window is insensitive while a write runs, so it must be sensitive again once the
			// write has been reported.
			Assert.True(win.Sensitive);
		}

		static T Opened<T>() where T : Gtk.Window
		{
			T w = null;
			// Takes the first visible top-level window of type T, since hidden instances of it may
			// still exist.
			Assert.True(Gui.Pump(() => (w = Gtk.Window.ListToplevels().OfType<T>().FirstOrDefault(x => x.Visible)) != null));
			return w;
		}

		static string TempFile(string ext)
		{
			return Path.Combine(Path.GetTempPath(), "cfgtest" + Guid.NewGuid().ToString("N") + ext);
		}

		[Fact]
		public void ReadEditUndoRedoRevert()
		{
			Connected(win => {
				GateDrive gd = Select(win, 0);
				// 12: the tree shows the drive's parameters
				Assert.Equal(gd.Config.Params.Count(), Tree(win).Model.IterNChildren());
				string old = Shown(win, Desat);
				Assert.Equal(Value(gd, Desat).ToString(), old);
				Assert.False(Sensitive(win, "_revert_button"));

				// 13: an edit turns the row and the button red and offers Apply, Revert, Undo
				Edit(win, Desat, "8.5");
				Assert.Equal("8.5", Shown(win, Desat));
				Assert.True(Gui.Pump(() => Sensitive(win, "_apply_button") && Sensitive(win, "_revert_button") && Sensitive(win, "undoAction")));
				Assert.Contains("red", Label(GDButtons(win).First(b => b.Active)));
				// an out-of-range value is refused with a message
				string msg = null;
				Gui.OnDialog<MessageDialog>(d => { msg = d.Text; d.Respond(ResponseType.Ok); });
				// 99 is outside the parameter's range; the rejected edit leaves the earlier 8.5 on
				// display.
				Edit(win, Desat, "99");
				Assert.True(Gui.Pump(() => msg != null));
				Assert.Contains("outside of allowed range", msg);
				Assert.Equal("8.5", Shown(win, Desat));

				// 14: undo and redo
				Gui.Call(win, "OnUndoActionActivated", null, EventArgs.Empty);
				// Undoing the only edit brings back the read value, so Revert has nothing left to
				// do while Redo becomes available.
				Assert.True(Gui.Pump(() => Shown(win, Desat) == old && !Sensitive(win, "_revert_button") && Sensitive(win, "redoAction")));
				Assert.DoesNotContain("red", Label(GDButtons(win).First(b => b.Active)));
				Gui.Call(win, "OnRedoActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => Shown(win, Desat) == "8.5" && Sensitive(win, "_revert_button")));

				// 15: revert
				Gui.Call(win, "revertButtonPressed", null, EventArgs.Empty);
				// Revert clears the undo history as well as the edited values.
				Assert.True(Gui.Pump(() => Shown(win, Desat) == old && !Sensitive(win, "_revert_button") && !Sensitive(win, "undoAction")));
			});
		}

		[Fact]
		public void ApplyUndoRedoTheWriteAndReconnect()
		{
			Connected(win => {
				GateDrive gd = Select(win, 0);
				double old = Value(gd, Desat);
				Edit(win, Desat, "8.7");
				// The baseline is taken before Apply so that only the write that Apply starts
				// counts.
				int writes = Seen(Insight.Event.Values.CfgWrite_OK);
				Gui.Call(win, "applyButtonPressed", null, EventArgs.Empty);
				Assert.False(win.Sensitive);
				AwaitWrite(win, writes);
				Assert.False(Sensitive(win, "_revert_button"));
				Assert.Equal(8.7, Value(gd, Desat));

				// 14: undoing the write writes the old configuration back, redo the new one again
				Gui.Call(win, "OnUndoActionActivated", null, EventArgs.Empty);
				// ++writes raises the baseline by one for each further write: undo and redo each
				// write the whole configuration again.
				AwaitWrite(win, ++writes);
				Assert.Equal(old, Value(gd, Desat));
				Gui.Call(win, "OnRedoActionActivated", null, EventArgs.Empty);
				AwaitWrite(win, ++writes);
				Assert.True(Sensitive(win, "undoAction"));

				Reconnect(win);
				// the dropped drive's history is gone
				Assert.False(Sensitive(win, "undoAction") || Sensitive(win, "redoAction"));
				Select(win, 0);
				Assert.Equal("8.7", Shown(win, Desat));
			});
		}

		[Fact]
		public void ApplyToAllCompatibleDrives()
		{
			Connected(win => {
				Select(win, 1);
				Edit(win, "Dead time", "2.5");
				Select(win, 0);
				Edit(win, "Dead time", "3.5");
				// Apply-to-all is offered while the selected drive has an edit.
				Assert.True(Sensitive(win, "_applytoall_button"));
				// closing the warning of another drive's unsaved edit writes nothing
				FirmwareTests.Answering(d => ((MessageDialog)d).Text.StartsWith("Unsaved") ? ResponseType.DeleteEvent : ResponseType.Ok,
					s => Gui.Call(win, "applytoallButtonPressed", null, EventArgs.Empty));
				Assert.True(win.Sensitive);
				Select(win, 1);
				Assert.Equal("2.5", Shown(win, "Dead time"));
				// The edit on drive 1 is reverted so that the second apply-to-all meets no
				// warning.
				Gui.Call(win, "revertButtonPressed", null, EventArgs.Empty);
				Select(win, 0);
				int writes = Seen(Insight.Event.Values.CfgWrite_OK);
				Gui.OnDialog<MessageDialog>(d => d.Respond(ResponseType.Ok));
				Gui.Call(win, "applytoallButtonPressed", null, EventArgs.Empty);
				AwaitWrite(win, writes);
				// the other drives are written; this one keeps its edit until applied or reverted
				Assert.True(Sensitive(win, "_revert_button"));
				Gui.Call(win, "revertButtonPressed", null, EventArgs.Empty);

				Reconnect(win);
				Select(win, 1);
				// Both other drives now carry 3.5, which shows they were written and not only
				// edited.
				Assert.Equal("3.5", Shown(win, "Dead time"));
				Select(win, 2);
				Assert.Equal("3.5", Shown(win, "Dead time"));
			});
		}

		[Fact]
		public void SaveCfgAndLoadItIntoAnotherDrive()
		{
			Connected(win => {
				Select(win, 0);
				Edit(win, "Fault hold-off time", "42");
				string fn = TempFile("");
				Gui.ChooseFile(fn);
				Gui.Call(win, "OnCfgsaveActionActivated", null, EventArgs.Empty);
				// The name is given without an extension, and saving appends ".cfg".
				Assert.True(File.Exists(fn + ".cfg"), "the extension is added");
				Gui.Call(win, "revertButtonPressed", null, EventArgs.Empty);

				GateDrive gd = Select(win, 1);
				Gui.ChooseFile(fn + ".cfg");
				Gui.Call(win, "OnCfgopenActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => Shown(win, "Fault hold-off time") == "42" && Sensitive(win, "_revert_button")));
				// Loading a file only edits the tree; the drive keeps its old value until Apply.
				Assert.NotEqual(42, Value(gd, "Fault hold-off time"));
				Gui.Call(win, "revertButtonPressed", null, EventArgs.Empty);
				File.Delete(fn + ".cfg");
			});
		}

		[Fact]
		public void FriendlyNameKeptOnItsButtonAfterReconnect()
		{
			Connected(win => {
				Select(win, 1);
				Gui.Call(win, "OnFnActionActivated", null, EventArgs.Empty);
				FriendlyNameDialog dlg = Opened<FriendlyNameDialog>();
				Gui.Field<Entry>(dlg, "nameEntry").Text = "Left leg";
				Gui.Field<Button>(dlg, "buttonOk").Click();
				Assert.True(Gui.Pump(() => Label(GDButtons(win).First(b => b.Active)).Contains("Left leg")));

				Reconnect(win);
				string ip = PIAdapter.Instance.GateDrives.First(g => g.PortNumber == 1).IPv6Address;
				// The name is found on the button of the same port after the rescan, which shows
				// it was stored on the drive.
				Assert.Contains("Left leg", Label(GDButtons(win).First(b => b.Name == "gatedrive" + ip)));
			});

			// where name files go: a rebuild that can't place every file keeps all where they were,
			// a file not read yet stays where Sync reads it, and none reaches the descriptors
			UFMFS fs = new UFMFS(null, 0);
			// Two 4040-byte files fit, one after the other.
			Assert.True(fs.AddFile(4040, FSFileType.RgOnValues, new byte[4040]) && fs.AddFile(4040, FSFileType.FriendlyName, new byte[4040]));
			// This overload takes an explicit address; placing a file at 0, which is taken, fails,
			// and the layout is left unchanged: still 0 and 4048.
			Assert.False(fs.AddFile(0, 100, FSFileType.SwitchingConfig, new byte[100]));
			Assert.Equal(new[] { 0, 4048 }, fs.Files.Select(f => f.GetAddress()));
			fs = new UFMFS(null, 0);
			// null data stands for a file not read yet; it keeps address 0, and the next add that
			// would move it is refused.
			Assert.True(fs.AddFile(0, 100, FSFileType.FriendlyName, null));
			Assert.False(fs.AddFile(0, 50, FSFileType.SwitchingConfig, new byte[50]));
			Assert.Equal(0, fs.Files.Single().GetAddress());
			fs = new UFMFS(null, 0);
			// 8160 bytes is the largest file accepted; one byte more is refused.
			Assert.False(fs.AddFile(8161, FSFileType.FriendlyName, new byte[8161]));
			Assert.True(fs.AddFile(8160, FSFileType.FriendlyName, new byte[8160]));
		}

		[Fact]
		public void NTCTableWrittenAndReadBack()
		{
			Connected(win => {
				GateDrive gd = Select(win, 2);
				int writes = Seen(Insight.Event.Values.NTCLUTWrite_OK);
				Gui.Call(win, "OnConfigNTCActionActivated", null, EventArgs.Empty);
				NTCConfigDialog dlg = Opened<NTCConfigDialog>();
				Gui.Field<SpinButton>(dlg, "bSpin").Value = 3950;
				Gui.Field<SpinButton>(dlg, "r25Spin").Value = 47000;
				Gui.Field<Button>(dlg, "buttonOk").Click();
				// The table is taken as computed from the dialog values, and after the reconnect
				// it is compared with what the drive reads back.
				NTCLUT lut = gd.NtcLut;
				Await(Insight.Event.Values.NTCLUTWrite_OK, writes);

				Reconnect(win);
				NTCLUT read = Select(win, 2).NtcLut;
				Assert.True(read.Valid);
				// Only the first NElems entries are compared, since the arrays may be longer than
				// the table they hold.
				Assert.Equal(lut.Resistances.Take(lut.NElems), read.Resistances.Take(read.NElems));
				Assert.Equal(lut.Temps.Take(lut.NElems), read.Temps.Take(read.NElems));
			});
		}

		[Fact]
		public void RgOnTableWrittenAndReadBack()
		{
			Connected(win => {
				Select(win, 1);
				int writes = Seen(Insight.Event.Values.CfgData_UPDATED);
				string fn = TempFile(".xml");
				// Values are multiples of 2048; the largest, 10 * 2048, goes with the rg_on
				// maximum of 10 that is checked at the end.
				Dictionary<int, int> table = new Dictionary<int, int> { { 0, 2 * 2048 }, { 1, 3 * 2048 + 1024 }, { 2, 10 * 2048 } };
				using (FileStream fs = File.Create(fn)) {
					// Written with DataContractSerializer as a Dictionary<int, int>, the form the
					// load button reads back.
					new DataContractSerializer(typeof(Dictionary<int, int>)).WriteObject(fs, table);
				}
				Gui.Call(win, "OnUpdateDataActionActivated", null, EventArgs.Empty);
				RgCgeDataWindow wnd = Opened<RgCgeDataWindow>();
				Gui.ChooseFile(fn);
				Gui.Field<Button>(wnd, "loadButton").Click();
				Gui.Field<Button>(wnd, "writeButton").Click();
				Await(Insight.Event.Values.CfgData_UPDATED, writes);
				File.Delete(fn);

				Reconnect(win);
				GateDrive gd = Select(win, 1);
				Assert.Equal(new ResistorSettings(table, "ohms").Entries(), gd.rg_on.Entries());
				// the turn-on resistance ranges over the table
				Assert.Equal(10, gd.Config.Params.First(p => p.Name == "rg_on").Max);
			});
		}

		[Fact]
		public void ExportAndImportTheUFM()
		{
			Connected(win => {
				GateDrive gd = Select(win, 2);
				string dump = TempFile(".ufm");
				int dumps = Seen(Insight.Event.Values.GDUFMDump_OK);
				Gui.ChooseFile(dump);
				Gui.Call(win, "OnExportFSActionActivated", null, EventArgs.Empty);
				// dumps++ passes the old count and then raises it, so the Await near the end waits
				// for the second dump.
				Await(Insight.Event.Values.GDUFMDump_OK, dumps++);
				byte[] before = File.ReadAllBytes(dump);
				// An export is always a whole 8192-byte image.
				Assert.Equal(8192, before.Length);

				// the UFM changes with a new name ...
				int names = Seen(Insight.Event.Values.FNWrite_OK);
				gd.FriendlyName = "Changed";
				// Setting the flag is what starts the name write that FNWrite_OK reports.
				gd.FriendlyNameUpdated = true;
				Await(Insight.Event.Values.FNWrite_OK, names);

				// a file that is not a whole UFM image, or none, is refused, an export that can't be
				// written fails, and each time the worker starts its session anew with the UFM kept ...
				string part = TempFile(".ufm");
				// The first 57 bytes stand for a file that is not a whole image.
				File.WriteAllBytes(part, before.Take(57).ToArray());
				// Three failures in turn: importing the truncated file, a missing file set
				// straight on the drive, and an export to /proc, which cannot be written.
				foreach (string fn in new[] { part, part + ".missing", "/proc/x.ufm" }) {
					List<string> said = FirmwareTests.Answering(d => ResponseType.Ok, s => {
						if (fn == part + ".missing") {
							gd.FSLoadDumpFN = fn;
						} else {
							Gui.ChooseFile(fn);
							Gui.Call(win, fn == part ? "OnImportFSActionActivated" : "OnExportFSActionActivated", null, EventArgs.Empty);
						}
						// Each failure gives two messages and drops the connection, so the test
						// waits for both and for the buttons to go.
						Assert.True(Gui.Pump(() => s.Count == 2 && GDButtons(win).Count == 0));
					});
					Assert.Contains(fn.StartsWith("/proc") ? "The UFM could not be exported to " + fn : "The UFM could not be imported from " + fn, said);
					Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
					Assert.True(Gui.Pump(() => GDButtons(win).Count == 3));
					gd = Select(win, 2);
					// The name written before is still on the drive, so none of the failures
					// touched the UFM.
					Assert.Contains("Changed", Label(GDButtons(win).First(b => b.Active)));
				}
				File.Delete(part);

				// ... and the import restores it
				Gui.ChooseFile(dump);
				Gui.Call(win, "OnImportFSActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => !Label(GDButtons(win).First(b => b.Active)).Contains("Changed")), "the drive is read anew");
				string again = TempFile(".ufm");
				Gui.ChooseFile(again);
				Gui.Call(win, "OnExportFSActionActivated", null, EventArgs.Empty);
				Await(Insight.Event.Values.GDUFMDump_OK, dumps);
				// Exporting again after the import gives the first dump byte for byte.
				Assert.Equal(before, File.ReadAllBytes(again));
				File.Delete(dump);
				File.Delete(again);
			});
		}

		[Fact]
		public void ConfigBytesRoundTripAndWrongBlocksRefused()
		{
			GateDriveConfig cfg, back;
			// A part number the factory does not know yields false.
			Assert.False(GateDriveConfigFactory.GetConfig("PLD-9999-Z", out back), "an unknown part is unsupported");
			Assert.True(GateDriveConfigFactory.GetConfig("PLD-1001-A", out cfg));
			cfg.Params.First(p => p.Description == Desat).Value = 9.3;
			cfg.Params.First(p => p.Name == "rg_off").Value = 5;
			byte[] data = cfg.ToByteArray();
			GateDriveConfigFactory.GetConfig("PLD-1001-A", out back);
			// The bytes pass through the SCPI block form and back, the form used on the link.
			Assert.True(back.FromSCPIBlockString(LanviVel.CoAP.ByteArrayToSCPIBlock(data)));
			Assert.Equal(cfg.Params.Select(p => p.Value), back.Params.Select(p => p.Value));

			// another layout, another length, or a value out of range changes nothing
			byte[] other = (byte[])data.Clone();
			// Flipping one bit of the first byte gives data the config must not accept.
			other[0] ^= 0x10;
			byte[] too_high = (byte[])data.Clone();
			// Sets seven bits MSB-first from bit 36: 0x08, 0x04, 0x02 and 0x01 in byte 4, then
			// 0x80, 0x40 and 0x20 in byte 5, making a value out of range.
			for (int bit = 16 + 5 * 4; bit < 16 + 5 * 4 + 7; bit++) {
				too_high[bit / 8] |= (byte)(0x80 >> (bit % 8));
			}
			GateDriveConfigFactory.GetConfig("PLD-1001-A", out back);
			Assert.False(back.FromByteArray(other));
			Assert.False(back.FromByteArray(data.Take(data.Length - 1).ToArray()));
			Assert.False(back.FromByteArray(too_high));
			// The fresh config still holds its starting value after all three refusals, so none of
			// them changed it part way.
			Assert.Equal(7.0, back.Params.First(p => p.Description == Desat).Value);
		}

		[Fact]
		public void BadCfgFilesThrowOrAreRefused()
		{
			GateDriveConfig cfg;
			GateDriveConfigFactory.GetConfig("PLD-1001-A", out cfg);
			string fn = TempFile(".cfg");
			File.WriteAllText(fn, "not a configuration");
			// Unreadable content, a missing file and a directory that does not exist all throw
			// FileAccessException.
			Assert.Throws<FileAccessException>(() => cfg.FromFile(fn));
			Assert.Throws<FileAccessException>(() => cfg.FromFile(fn + ".missing"));
			Assert.Throws<FileAccessException>(() => cfg.ToFile(Path.Combine(fn + ".missing", "x.cfg")));
			File.WriteAllText(fn, "<gatedrive_config name=\"another drive\"/>");
			// A well-formed file for another drive is not an exception; FromFile returns false.
			Assert.False(cfg.FromFile(fn));
			File.Delete(fn);
		}

		[Fact]
		public void UFMBlocksAreEncryptedByTheirAddress()
		{
			// The bytes 0 to 127, so any change in the output is easy to spot.
			byte[] block = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
			byte[] at0 = FileEncryption.EncryptData(block, FileEncryption.FileType.Configuration, 0);
			byte[] at128 = FileEncryption.EncryptData(block, FileEncryption.FileType.Configuration, 128);
			Assert.NotEqual(block, at0);
			// The same block encrypts differently at another address.
			Assert.NotEqual(at0, at128);
			Assert.Equal(block, FileEncryption.DecryptData(at128, FileEncryption.FileType.Configuration, 128));
			// Decrypting with the wrong address does not restore the block.
			Assert.NotEqual(block, FileEncryption.DecryptData(at128, FileEncryption.FileType.Configuration, 0));
		}
	}
}
