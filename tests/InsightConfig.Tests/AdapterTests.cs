/*
 * Drives the main window against the demo adapter the way a user would, by calling its handlers
 * through Gui and then polling widgets and fields until the expected state appears. Connected is
 * the shared frame: it selects the virtual link in the registry, connects, waits for the scan to
 * place three gate-drive buttons, runs the body and always disconnects. ConfigTests and
 * FirmwareTests reuse Connected, so the demo's three drives are a precondition for them as well.
 * The helpers read state straight off the window, such as its button box, the about tree and its
 * private fields.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The adapter jobs, run on the demo adapter through the main window as a user runs them.
	/// </summary>
	[Collection("Gtk")]
	public class AdapterTests
	{
		/// <summary>
		/// Counts the button-box children whose name contains "gatedrive"; other buttons in the box
		/// are ignored.
		/// </summary>
		static int GateDriveButtons(MainWindow win)
		{
			return Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1").Children.Count(b => b.Name.Contains("gatedrive"));
		}

		/// <summary>Starts the window on the demo adapter, connects and scans, runs body, disconnects.</summary>
		public static void Connected(Action<MainWindow> body)
		{
			// The link choice is read from the registry when connecting, so it has to be written
			// before the connect handler runs.
			Insight.Registry.WriteKey("Connection Link", "Virtual");
			MainWindow win = Gui.Win;
			try {
				Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
				// The scan runs in the background, so the test polls until the three demo drives
				// have buttons instead of checking once.
				Assert.True(Gui.Pump(() => GateDriveButtons(win) == 3), "three demo drives get buttons");
				body(win);
			} finally {
				Gui.Call(win, "OnDisconnectActionActivated", null, EventArgs.Empty);
				// The wait's result is ignored so that a failure here cannot hide an assertion
				// that failed inside body.
				Gui.Pump(() => !Insight.PIAdapter.IsConnected());
			}
		}

		static string AboutRow(MainWindow win, string name)
		{
			Gtk.TreeModel m = Gui.Field<Gtk.TreeView>(win, "aboutTV").Model;
			string found = null;
			// TreeModel.Foreach stops as soon as the callback returns true, so the walk ends at
			// the first row whose column 0 equals name. If no row matches, the method returns
			// null.
			m.Foreach((model, path, iter) => {
				if ((string)model.GetValue(iter, 0) == name) {
					found = model.GetValue(iter, 1).ToString();
				}
				return found != null;
			});
			return found;
		}

		[Fact]
		public void ConnectScanSelectAndDisconnect()
		{
			// a query the adapter keeps refusing fails after its retries
			SCPI.VirtualConnection con = new SCPI.VirtualConnection(1000);
			con.Connect();
			SCPI.Request refused = new SCPI.GetPortProtoRequest(con, 9);
			// The request runs on a worker with a 10 second limit, so a request that never gives
			// up fails the test instead of hanging it.
			bool ended = System.Threading.Tasks.Task.Run(() => refused.Do()).Wait(10000);
			con.Disconnect();
			Assert.True(ended && refused.Failed);

			// box is captured outside the lambda so it can be checked after Connected has
			// disconnected.
			Gtk.ButtonBox box = null;
			Connected(win => {
				box = Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1");
				Assert.Equal("PIA1-DEMO", AboutRow(win, "Part Number"));
				Gtk.ToggleButton gd = (Gtk.ToggleButton)box.Children.First(b => b.Name.Contains("gatedrive"));
				gd.Active = true;
				// Toggling the button loads the drive asynchronously; _gd is set only once loading
				// has finished.
				Assert.True(Gui.Pump(() => Gui.Field<Insight.GateDrive>(win, "_gd") != null));
				Assert.Equal("GD0000001", AboutRow(win, "Serial Number"));

				// A drive with no entry in the infos gets no button; the others are still placed.
				var infos = new System.Collections.Generic.Dictionary<string, GdInfo>(Gui.Field<System.Collections.Generic.Dictionary<string, GdInfo>>(win, "_gd_infos"));
				// Only the copy loses the first drive's entry; the dictionary the window holds
				// stays whole.
				infos.Remove(Insight.PIAdapter.Instance.GateDrives.First().IPv6Address);
				LanviVel.GUI.DeviceButtonBox.AddGDButtons(box, Insight.PIAdapter.Instance, infos, Gui.Field<Insight.GateDrive>(win, "_gd"), Gui.Field<LanviVel.GUI.ButtonBoxImages>(win, "_bbox_images"), null);
				Assert.Equal(3, GateDriveButtons(win));
			});
			// Disconnecting removes every child of the button box, the gate-drive buttons
			// included.
			Assert.Empty(box.Children);
		}

		[Fact]
		public void RefreshAndSaveAbout()
		{
			Connected(win => {
				Gui.Call(win, "OnAboutRefreshActionActivated", null, EventArgs.Empty);
				// The toolbar is greyed out while the refresh runs and comes back when it ends,
				// which is how the end of the refresh is detected.
				Assert.False(Gui.Field<Gtk.Toolbar>(win, "aboutToolbar").Sensitive);
				Assert.True(Gui.Pump(() => Gui.Field<Gtk.Toolbar>(win, "aboutToolbar").Sensitive), "refresh ends");

				// A GUID in "N" format gives each run its own file name, so parallel or repeated
				// runs cannot collide.
				string fn = Path.Combine(Path.GetTempPath(), "about" + Guid.NewGuid().ToString("N") + ".txt");
				Gui.ChooseFile(fn);
				Gui.Call(win, "OnAboutSaveActionActivated", null, EventArgs.Empty);
				Assert.Contains("PIA1-DEMO", File.ReadAllText(fn));
				File.Delete(fn);

				// a path that can't be written, even by root, is refused with a message
				string msg = null;
				Gui.OnDialog<Gtk.MessageDialog>(d => { msg = d.Text; d.Respond(Gtk.ResponseType.Ok); });
				Gui.ChooseFile("/proc/about.txt");
				Gui.Call(win, "OnAboutSaveActionActivated", null, EventArgs.Empty);
				Assert.StartsWith("The file /proc/about.txt could not be written.", msg);

				// port 3 has no drive: its upgrade is refused and its refresh fails with a message
				Assert.False(Insight.PIAdapter.Instance.UpgradeGD("gd.pkg", 3));
				// There is no assertion here; the call only has to return without throwing for an
				// empty port.
				Insight.PIAdapter.Instance.RefreshEvSummary(3);
				System.Collections.Generic.List<string> said = FirmwareTests.Answering(d => Gtk.ResponseType.Ok, s => {
					Insight.PIAdapter.Instance.RefreshGDInfo(3);
					// The refresh reports its failure asynchronously, so the test polls until
					// Answering has recorded a dialog.
					Assert.True(Gui.Pump(() => s.Count > 0));
				});
				Assert.Equal("Refreshing the information failed.", said[0]);
			});
		}

		[Fact]
		public void NetworkSettingsCheckedAppliedAndKept()
		{
			Connected(win => {
				Gtk.Entry ip = Gui.Field<Gtk.Entry>(win, "netEntryIP");
				Gtk.Action apply = Gui.Field<Gtk.Action>(win, "applyNetSettings");
				ip.Text = "127.0.x.2";
				// A malformed address keeps Apply disabled; it becomes enabled only once the text
				// parses.
				Assert.False(apply.Sensitive);
				ip.Text = "127.0.0.2";
				Assert.True(apply.Sensitive);
				apply.Activate();
				// The network combo is disabled while the settings are applied, so its return
				// marks the end of the apply.
				Assert.True(Gui.Pump(() => Gui.Field<Gtk.ComboBox>(win, "netCombo").Sensitive), "settings applied");
			});
			// A second, separate connection reads the address back, which shows the setting
			// outlived the disconnect.
			Connected(win => Assert.Equal("127.0.0.2", Gui.Field<Gtk.Entry>(win, "netEntryIP").Text));
		}

		[Fact]
		public void CompatibilityAndGatewayModes()
		{
			Connected(win => {
				Gui.Field<Gtk.ToggleAction>(win, "compatibilityModeAction").Active = true;
				Assert.Equal("Enabled", AboutRow(win, "Compatibility Mode"));
				Gui.Field<Gtk.ToggleAction>(win, "gatewayModeAction").Active = true;
				Assert.Equal("Enabled", AboutRow(win, "Gateway Mode"));
				// Gateway mode hides the pulse page; it shows again only once both modes are off.
				Assert.False(Gui.Field<Gtk.Widget>(win, "pulsePage").Visible);
				Gui.Field<Gtk.ToggleAction>(win, "compatibilityModeAction").Active = false;
				Gui.Field<Gtk.ToggleAction>(win, "gatewayModeAction").Active = false;
				Assert.True(Gui.Field<Gtk.Widget>(win, "pulsePage").Visible);
			});
		}
	}
}
