/*
 * Runs the TJ board jobs through the main window and the setup, compensation and calibration
 * dialogs, then checks three things: the commands the board received, the files on its drive and
 * what the window shows. Each test works inside TjBoard.Connected or TjBoard.Served and waits on
 * the GTK loop with Gui.Pump instead of sleeping. Message dialogs are answered by the timer
 * Answering sets up, so a test picks the answer before it clicks. Private fields and handlers are
 * reached through Gui.Field and Gui.Call by their string names.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Gtk;
using VELMENEX;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The TJ evaluation board jobs (2, 42-46), run on the board stand-in through the main window as a
	/// user runs them, and the rules they rest on.
	/// </summary>
	[Collection("Gtk")]
	public class TjBoardTests
	{
		/// <summary>
		/// The four config sections whose XML must match after the write-back and re-read in
		/// ConfigsReadAndWrittenBackOverFtp.
		/// </summary>
		static readonly string[] Sections = { "Logging", "Programmable Logic", "Model", "Application" };

		/// <summary>Runs act while every message dialog the program opens gets the answer r.</summary>
		static void Answering(ResponseType r, System.Action act)
		{
			// Every 50 ms every visible MessageDialog gets r. Returning true keeps the timer
			// alive, so dialogs opened later during act, one after another, are answered too.
			uint id = GLib.Timeout.Add(50, () => {
				foreach (MessageDialog d in Gtk.Window.ListToplevels().OfType<MessageDialog>().Where(d => d.Visible)) {
					d.Respond(r);
				}
				return true;
			});
			try {
				act();
			} finally {
				// Removing the timer in finally means a failed assert inside act cannot leave it
				// answering dialogs in later tests.
				GLib.Source.Remove(id);
			}
		}

		/// <summary>
		/// Returns column 1, as text, of the first row whose column 0 equals name. It returns null
		/// when there is no match or the view has no model yet, which lets Gui.Pump keep polling.
		/// </summary>
		static string Row(TreeView tv, string name)
		{
			string found = null;
			tv.Model?.Foreach((model, path, iter) => {
				if ((string)model.GetValue(iter, 0) == name) {
					found = model.GetValue(iter, 1).ToString();
				}
				// Returning true ends Foreach, so the first matching row wins.
				return found != null;
			});
			return found;
		}

		/// <summary>
		/// Runs the menu handler, then reads the dialog field it fills; the result is null if the
		/// handler opened nothing.
		/// </summary>
		static TjBoardSetup OpenSetup(MainWindow win)
		{
			Gui.Call(win, "OnTjpropertiesActionActivated", null, EventArgs.Empty);
			return Gui.Field<TjBoardSetup>(win, "_tj_board_setup_dialog");
		}

		[Fact]
		public void ConnectShowsBoardInfoAndLiveModelStats()
		{
			MainWindow win = null;
			TjBoard.Connected(w => {
				win = w;
				Assert.Contains("TJ Evaluation Board", TjBoard.ButtonText(win));
				TreeView about = Gui.Field<TreeView>(win, "aboutTV");
				Assert.True(Gui.Pump(() => Row(about, "Part number") == "TJB-DEMO"), "the About page shows the board");
				// Takes the count once, then waits for it to differ; this shows the About page is
				// refreshed while connected, not only filled once.
				string count = Row(about, "DEBUG: Register read count");
				Assert.True(Gui.Pump(() => Row(about, "DEBUG: Register read count") != count), "live stats update it");
				// The list is cleared so that "Cal done" must come from a row streamed after this
				// point, not one already there.
				Gui.Field<ListStore>(win, "_model_stats_ls")?.Clear();
				Assert.True(Gui.Pump(() => Row(Gui.Field<TreeView>(win, "modelStatsTreeview"), "Cal done") == "True"), "model stats stream in");
				Assert.True(TjBoard.Received("TJB:MODEL:STATS:ENABLE"));
			});
			// Once Connected returns, the board's button is gone from the window.
			Assert.Null(TjBoard.Button(win));
		}

		[Fact]
		public void BoardSetupUploadsRestartsBoardAndOpensAgain()
		{
			TjBoard.Connected(win => {
				TjBoardSetup setup = OpenSetup(win);
				Entry prefix = Gui.Field<Entry>(setup, "LogfilePrefixEntry");
				Button apply = Gui.Field<Button>(setup, "ApplyButton");
				Assert.Equal("tj", prefix.Text);
				Assert.False(apply.Sensitive);
				prefix.Text = "run";
				Gui.Field<Button>(setup, "buttLIIVColAdd").Click();
				Gui.Field<Button>(setup, "buttLITurnOnEDissColRm").Click();
				Assert.True(apply.Sensitive);

				// closing the warning uploads nothing and shows the setup again
				Answering(ResponseType.DeleteEvent, () => apply.Click());
				Assert.True(setup.Visible);
				// Closing the warning left the old prefix in logging.xml on the board's drive.
				Assert.Contains("<value>tj</value>", File.ReadAllText(Path.Combine(TjBoard.Drive, "logging.xml")));
				Answering(ResponseType.Yes, () => apply.Click());
				Assert.Contains("<value>run</value>", File.ReadAllText(Path.Combine(TjBoard.Drive, "logging.xml")));
				// After the Yes answer the upload runs, the board is told to restart, and the
				// window waits for it to come back.
				Assert.True(Gui.Pump(() => Gui.Field<Label>(win, "InfoLabel").Text == "Evaluation board restarted"), "the board comes back");
				Assert.True(TjBoard.Received("TJB:APP:RESTART"));
				Assert.True(Gui.Pump(() => TjBoard.Board.LogfileName == "run_00002.csv"), "the board logs with the new prefix");
				TjBoard.Board.Configs.GetConfig("Model", out Config model);
				// The one add click grows the lower IGBT IV table's row axis to 8 elements.
				Assert.Equal(8, ((TableConfigParam<float, float>)model.GetParam("IV LUT- Lower IGBT")).DisplayTable.RowAxis.NElems);
				// The default's cells past the narrowed display keep their values.
				Assert.Equal(32.15f, ((TableConfigParam<float, float>)model.GetParam("Switching Energy LUT - Lower IGBT Turn On")).DefaultTable.Rows[0][7]);

				setup = OpenSetup(win);
				Assert.Equal("run", Gui.Field<Entry>(setup, "LogfilePrefixEntry").Text);
				// a row axis given its shared values shows them, and a value too large to read is dropped
				TreeView ic_tv = Gui.Field<TreeView>(setup, "tvLIIVRowAxis");
				// Picks, from the setup's settings, the RowAxis that owns the tvLIIVRowAxis view,
				// so its values can be set and edited directly.
				RowAxis<float> ic = Gui.Field<System.Collections.Generic.List<TjSetting>>(setup, "_settings").OfType<TableTjSetting>()
					.Select(t => Gui.Field<RowAxis<float>>(t, "_row_axis")).First(a => Gui.Field<TreeView>(a, "_tv") == ic_tv);
				// Shifting every value by one makes them differ from what the view showed, so the
				// check below proves the view follows SetValues.
				ic.SetValues(ic.Values.Select(v => v + 1).ToArray());
				// Edits cell 0 with 1e40, which is beyond the float range, so the edit must be
				// dropped and the view keeps the shifted values.
				Gui.Call(ic, "ValueEdited", null, new EditedArgs { Args = new object[] { "0", "1e40" } }, ic_tv, 1);
				ic_tv.Model.GetIterFirst(out TreeIter it);
				Assert.Equal(ic.Values.Take(2), new[] { (float)ic_tv.Model.GetValue(it, 0), (float)ic_tv.Model.GetValue(it, 1) });
				Gui.Field<Button>(setup, "CancelButton").Click();
				// The dialog field must return to null before OpenSetup builds a fresh dialog.
				Assert.True(Gui.Pump(() => Gui.Field<TjBoardSetup>(win, "_tj_board_setup_dialog") == null), "the setup can open again");

				// The board lost while it restarts ends the connection.
				setup = OpenSetup(win);
				Gui.Field<Entry>(setup, "LogfilePrefixEntry").Text = "lost";
				Answering(ResponseType.Yes, () => {
					Gui.Field<Button>(setup, "ApplyButton").Click();
					Assert.True(Gui.Pump(() => Gui.Field<Label>(win, "InfoLabel").Text.StartsWith("Waiting")), "the board restarts");
					// The board process stops while the window waits for the restart, so the
					// reconnect never succeeds.
					Gui.Stop(TjBoard.BoardProcess);
					Assert.True(Gui.Pump(() => Gui.Field<Label>(win, "InfoLabel").Text == "The connection was lost"), "the lost board is reported");
				});
			});
		}

		[Fact]
		public void VceCompensationSentLiveAndSaved()
		{
			TjBoard.Connected(win => {
				Gui.Call(win, "OnVcecompActionActivated", null, EventArgs.Empty);
				VceCompWindow vce = Gui.Field<VceCompWindow>(win, "_vce_comp_window");
				Gui.Field<HScale>(vce, "lowerScale").Value = 0.15;
				// Moving the scale alone sends the command; nothing is saved until
				// savecloseButton.
				Assert.True(Gui.Pump(() => TjBoard.Received("TJB:APP:SETVCECOMP 38, 128")), "the board gets the new compensation");

				Answering(ResponseType.Yes, () => Gui.Field<Button>(vce, "savecloseButton").Click());
				// The saved file holds the same 38 that was sent to the board.
				Assert.Contains("<value>38</value>", File.ReadAllText(Path.Combine(TjBoard.Drive, "programmable_logic.xml")));
				Assert.True(Gui.Pump(() => Gui.Field<VceCompWindow>(win, "_vce_comp_window") == null), "the window can open again");

				Gui.Call(win, "OnVcecompActionActivated", null, EventArgs.Empty);
				vce = Gui.Field<VceCompWindow>(win, "_vce_comp_window");
				// A window opened again reads the saved value back, compared to two decimal
				// places.
				Assert.Equal(0.15, Gui.Field<HScale>(vce, "lowerScale").Value, 2);
				// the title bar's close button lets it open again too
				PlotTests.Close(vce);
				Assert.True(Gui.Pump(() => Gui.Field<VceCompWindow>(win, "_vce_comp_window") == null), "closed by the title bar");
				vce.Destroy();
				Gui.Call(win, "OnVcecompActionActivated", null, EventArgs.Empty);
				vce = Gui.Field<VceCompWindow>(win, "_vce_comp_window");
				Assert.True(vce != null && vce.Visible, "it opens again");
				Gui.Field<Button>(vce, "closeButton").Click();
			});
		}

		[Fact]
		public void CalibrationsSentAndProgressShown()
		{
			TjBoard.Connected(win => {
				Label info = Gui.Field<Label>(win, "calInfoLabel");
				Button trig = Gui.Field<Button>(win, "caltrigButton");
				// closing the warnings erases no calibration
				Answering(ResponseType.DeleteEvent, () => {
					Gui.Call(win, "OnCalfacButtonPressed", null, EventArgs.Empty);
					Gui.Call(win, "OnCalbootButtonPressed", null, EventArgs.Empty);
				});
				// Waits up to 2000 ms and expects neither command: a dialog closed from the title
				// bar counts as a refusal.
				Assert.False(Gui.Pump(() => TjBoard.Received("TJB:MODEL:FACTORYCAL") || TjBoard.Received("TJB:MODEL:BOOTCAL"), 2000));
				Answering(ResponseType.Yes, () => {
					Gui.Call(win, "OnCaltrigButtonPressed", null, EventArgs.Empty);
					Assert.True(Gui.Pump(() => info.Text.StartsWith("Calibrating")), "calibration progress shows");
					// The trigger stays disabled while a calibration runs.
					Assert.False(trig.Sensitive);
					Gui.Call(win, "OnCalfacButtonPressed", null, EventArgs.Empty);
					Gui.Call(win, "OnCalbootButtonPressed", null, EventArgs.Empty);
				});
				Assert.True(Gui.Pump(() => TjBoard.Received("TJB:MODEL:BOOTCAL")), "boot calibration sent");
				Assert.True(TjBoard.Received("TJB:MODEL:STARTCAL") && TjBoard.Received("TJB:MODEL:FACTORYCAL"));
				// The label and the trigger both return when the board reports the end of the
				// calibration.
				Assert.True(Gui.Pump(() => info.Text == "Calibration complete" && trig.Sensitive), "calibration ends");
			});
		}

		[Fact]
		public void MarkLogShowsOnButton()
		{
			TjBoard.Connected(win => {
				// Before any mark the button says there are none; one mark action makes it show
				// mark 1.
				Assert.Contains("No log marks.", TjBoard.ButtonText(win));
				Gui.Call(win, "OnMarklogActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => TjBoard.ButtonText(win).Contains("Last log mark: 1")), "the mark shows");
			});
		}

		[Fact]
		public void ConfigsReadAndWrittenBackOverFtp()
		{
			TjBoard.Served(root => {
				// A thermistor without its R25C entry, and an axis that takes its values from a parameter, in per unit of another
				string pl_file = Path.Combine(TjBoard.Drive, "programmable_logic.xml"), model_file = Path.Combine(TjBoard.Drive, "model.xml");
				// Singleline lets .*? run across lines, and the lazy match stops at the first
				// closing tag, so only the Tref1 R25C parameter is removed.
				File.WriteAllText(pl_file, Regex.Replace(File.ReadAllText(pl_file), @"<parameter>\s*<name>Tref1 R25C</name>.*?</parameter>", "", RegexOptions.Singleline));
				// The axis that takes its values from IV LUT Temperatures is now also scaled per
				// unit of Device rated current.
				File.WriteAllText(model_file, File.ReadAllText(model_file).Replace("<ref>IV LUT Temperatures</ref>", "<ref>IV LUT Temperatures</ref><puref>Device rated current</puref>"));
				Configs sent = new Configs(IPAddress.Loopback, root);
				sent.GetConfig("Programmable Logic", out Config pl);
				Assert.StartsWith("PTC,0,1000,", pl.GetParam("Tref3 Type").ValueAsString());
				// Tref1 still reads as three parts although its R25C entry was removed from the
				// file.
				Assert.Equal("NTC,3435,10000", pl.GetParam("Tref1 Type").ValueAsString());
				sent.GetConfig("Model", out Config model);
				Assert.Equal(7, ((TableConfigParam<float, float>)model.GetParam("IV LUT- Lower IGBT")).DisplayTable.RowAxis.NElems);
				// The configs are handed to the board before the per-unit column values are read.
				TjBoard.Board.Configs = sent;
				// With the puref in place, column 1's real value is expected to be 125 * 450.
				Assert.Equal(125 * 450f, ((TableConfigParam<float, float>)model.GetParam("IV LUT- Lower IGBT")).DisplayTable.ColAxis.RealValues[1]);
				Assert.True(pl.GetParam("Vce Compensation Lower").SetValue("40"));
				// ToFTP returns true when the write-back succeeds.
				Assert.True(sent.ToFTP());

				// Reading everything again and comparing each section's XML shows the removed
				// entry, the puref and the new compensation all survive the write-back unchanged.
				Configs back = new Configs(IPAddress.Loopback, root);
				foreach (string name in Sections) {
					sent.GetConfig(name, out Config a);
					back.GetConfig(name, out Config b);
					Assert.Equal(a.AsXMLDoc().OuterXml, b.AsXMLDoc().OuterXml);
				}
			});
		}

		/// <summary>
		/// Each row gives a value that must keep Apply off, then one that turns it on. Examples:
		/// 5000 is over 4096, "1O0" has a letter O, two emissivities where four are wanted, a
		/// 16-letter prefix against 15, a fractional beta, and an octet that is not a number.
		/// </summary>
		[Theory]
		[InlineData("MaxLogSizeEntry", "5000", "4096")]
		[InlineData("MaxLogSizeEntry", "1O0", "100")]
		[InlineData("IREmissivitiesEntry", "0.9,0.9", "0.9,0.9,0.9,0.9")]
		[InlineData("LogfilePrefixEntry", "sixteen_letters_", "fifteen_letters")]
		[InlineData("Tref1BetaEntry", "3435.5", "3435")]
		[InlineData("IPAddressEntry", "127.0.0.x", "127.0.0.2")]
		public void InvalidEntryKeepsApplyOff(string entry, string bad, string good)
		{
			TjBoard.Served(root => {
				TjBoardSetup setup = new TjBoardSetup(new Configs(IPAddress.Loopback, root), false);
				try {
					Gui.Field<Entry>(setup, entry).Text = bad;
					Assert.False(Gui.Field<Button>(setup, "ApplyButton").Sensitive);
					Gui.Field<Entry>(setup, entry).Text = good;
					Assert.True(Gui.Field<Button>(setup, "ApplyButton").Sensitive);
				} finally {
					// The dialog is destroyed in finally so a failed assert leaves no window open
					// for the next row.
					setup.Destroy();
				}
			});
		}
	}
}
