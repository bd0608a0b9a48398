/*
 * Runs the link and firmware jobs: a raw read check over TCP, connecting to AdapterStandIn over
 * network, serial and USB, adapter package updates, the built-in update offered to old adapters,
 * the don't-remind option and a gate-drive update on the demo adapter. Answering is the shared
 * dialog driver: a GLib timer answers every message dialog while the action runs and records what
 * each said. Images and Package build package files with the stubs script, and AssertProgrammed
 * compares what the adapter received with the source images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Gtk;
using Ionic.Zip;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// The links and firmware jobs (2, 10, 11, 25): the adapter stand-in reached over the network,
	/// serial and USB links, adapter updates over its console, and a gate drive update on the demo
	/// adapter, each run through the main window as a user runs it.
	/// </summary>
	[Collection("Gtk")]
	public class FirmwareTests
	{
		/// <summary>
		/// Joined with a package's file name, it forms that package's zip password.
		/// </summary>
		const string Salt = "PACKAGE_PASSWORD_SALT_PLACEHOLDER";

		/// <summary>
		/// Runs act while every message dialog (and upgrade offer) the program opens gets answer(d);
		/// act and the caller see what each said, in order.
		/// </summary>
		internal static List<string> Answering(Func<Dialog, ResponseType> answer, Action<List<string>> act)
		{
			List<string> said = new List<string>();
			HashSet<Dialog> answered = new HashSet<Dialog>();
			// Polls every 50 ms; returning true keeps the timer alive until the finally removes
			// it.
			uint id = GLib.Timeout.Add(50, () => {
				// File choosers are left alone, so Gui.ChooseFile can handle them.
				foreach (Dialog d in Gtk.Window.ListToplevels().OfType<Dialog>().Where(d => d.Visible && !(d is FileChooserDialog))) {
					// The set makes sure each dialog is recorded and answered once, even if it
					// stays visible over several ticks.
					if (answered.Add(d)) {
						// said is the same list act receives, so act can wait on its count while
						// dialogs come in.
						said.Add(d is MessageDialog m ? m.Text : d.GetType().Name);
						d.Respond(answer(d));
					}
				}
				return true;
			});
			try {
				act(said);
			} finally {
				GLib.Source.Remove(id);
			}
			return said;
		}

		/// <summary>Writes the images into a new folder; each starts with its name and is then random.</summary>
		static string Images(int size, params string[] names)
		{
			string dir = Path.Combine(Path.GetTempPath(), "pkg" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Random rnd = new Random();
			foreach (string name in names) {
				byte[] b = new byte[size];
				rnd.NextBytes(b);
				// Writing the name and a NUL over the start makes each image distinguishable even
				// at the same size.
				Encoding.ASCII.GetBytes(name + "\0").CopyTo(b, 0);
				File.WriteAllBytes(Path.Combine(dir, name), b);
			}
			return dir;
		}

		static void Run(string dir, string file, string args)
		{
			Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir });
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}

		/// <summary>Makes dir/name with stubs/make_pkg.sh from "type:target:sub-target:image" specs.</summary>
		static string Package(string dir, string name, string release, params string[] specs)
		{
			string root = AppContext.BaseDirectory;
			// Walks up from the build output until the folder holding stubs/make_pkg.sh is found.
			while (!File.Exists(Path.Combine(root, "stubs", "make_pkg.sh"))) {
				root = Path.GetDirectoryName(root);
			}
			// The specs are passed after the name and release as separate arguments, in the form
			// "type:target:sub-target:image".
			Run(dir, "bash", string.Join(" ", new[] { Path.Combine(root, "stubs", "make_pkg.sh"), name, release }.Concat(specs)));
			return Path.Combine(dir, name);
		}

		static void AssertProgrammed(string image, byte[] expected)
		{
			Assert.Equal(expected, File.ReadAllBytes(Path.Combine(AdapterStandIn.Images, image)));
		}

		[Fact]
		public void ConnectOverNetworkSerialAndUsb()
		{
			// two lines the device sends in one packet are both read
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var peer = System.Threading.Tasks.Task.Run(() => {
				var s = l.AcceptSocket();
				s.Receive(new byte[64]);
				// The error line and "second" come in one send; the read returns "second", so the
				// line after the error was not lost.
				s.Send(Encoding.ASCII.GetBytes("**ERROR: -113, \"Undefined header\"\nsecond\n"));
				return s;
			});
			var con = new SCPI.NetworkConnection(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port, 1000, "adapter", "Network");
			Assert.True(con.Connect());
			Assert.Equal("second", con.ReceiveResp(true));
			con.Disconnect();
			peer.Result.Close();
			l.Stop();

			AdapterStandIn.Running("1.0", win => {
				foreach (var link in new[] { Tuple.Create("network", "NetworkConnection"), Tuple.Create("serial", "SerialConnection"),
				                             Tuple.Create("usb", "USBConnection") }) {
					Assert.Empty(Answering(d => ResponseType.Ok, s => {
						AdapterStandIn.Connect(win, link.Item1);
						// The wait also ends as soon as any dialog appears, and the empty
						// Answering result then fails the test.
						Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3 || s.Any(), 30000), link.Item1 + " link scans the demo drives");
					}));
					// The connection type shows which link was actually used.
					Assert.Equal(link.Item2, Insight.PIAdapter.GetConnection().GetType().Name);
					AdapterStandIn.Disconnect(win);
				}
			});
		}

		[Fact]
		public void AdapterUpdateFromPackageOverSerial()
		{
			string[] images = { "u-boot.bin", "uImage", "fpga.bin", "rootfs.jffs2" };
			string dir = Images(20000, images);
			string pkg = Package(dir, "adapter.pkg", "R4.1", "bootloader:pia1:UBOOT:u-boot.bin", "application:pia1:KERNEL:uImage",
			                     "application:pia1:FPGA:fpga.bin", "application:pia1:JFFS2:rootfs.jffs2");
			AdapterStandIn.Running("1.0", win => {
				AdapterStandIn.Connect(win, "serial");
				Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3, 30000));
				List<string> said = Answering(d => ResponseType.Ok, s => {
					Gui.ChooseFile(pkg);
					Gui.Call(win, "OnOpenPkgActionActivated", null, EventArgs.Empty);
					// The window is insensitive for the whole update.
					Assert.True(Gui.Pump(() => !win.Sensitive), "nothing else can be done while the update runs");
					// The buttons drop to zero when the updated adapter is reconnected, then come
					// back after the rescan.
					Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 0, 60000), "the updated adapter is reconnected");
					Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3, 30000));
				});
				Assert.Contains(said, t => t.Contains("upgraded to release \"R4.1\""));
				Assert.True(win.Sensitive);
				// Both progress bars are full once the update has finished.
				Assert.Equal(1.0, Gui.Field<ProgressBar>(win, "fuProgOverall").Fraction);
				Assert.Equal(1.0, Gui.Field<ProgressBar>(win, "fuProgBar").Fraction);
				foreach (string image in images) {
					AssertProgrammed(image, File.ReadAllBytes(Path.Combine(dir, image)));
				}
			});
			Directory.Delete(dir, true);
		}

		[Fact]
		public void PackageWithWrongPasswordOrWithoutManifestRefused()
		{
			string dir = Images(1000, "u-boot.bin");
			string renamed = Path.Combine(dir, "renamed.pkg");
			// The password follows the file name, so a renamed package no longer opens.
			File.Move(Package(dir, "adapter.pkg", "R4.1", "bootloader:pia1:UBOOT:u-boot.bin"), renamed);
			// Named by the same rule but without a manifest, so it opens yet must still be
			// refused.
			Run(dir, "zip", "-q -P " + Salt + "bare.pkg bare.pkg u-boot.bin");
			MainWindow win = Gui.Win;
			foreach (string pkg in new[] { renamed, Path.Combine(dir, "bare.pkg") }) {
				List<string> said = Answering(d => ResponseType.Ok, s => {
					Gui.ChooseFile(pkg);
					Gui.Call(win, "OnOpenPkgActionActivated", null, EventArgs.Empty);
				});
				Assert.Equal("The package file appears to be invalid.", said.First());
				// No package is kept for the upgrade after a refusal.
				Assert.Null(Gui.Field<string>(Insight.PIAdapter.Instance, "_adapter_upgrade_pkg_fn"));
			}
			Directory.Delete(dir, true);
		}

		[Fact]
		public void AdapterBelowSCPI07GetsBuiltInFirmwareOverUsb()
		{
			AdapterStandIn.Running("0.6", win => {
				// The first offer of the update is cancelled; the user then programs it from the Adapter menu.
				bool cancelled = false;
				List<string> said = Answering(d => {
					// Only the first offer is cancelled; every later dialog, the required update
					// included, gets Ok.
					if (!cancelled && d is MessageDialog m && m.Text.Contains("will be upgraded")) {
						cancelled = true;
						return ResponseType.Cancel;
					}
					return ResponseType.Ok;
				}, s => {
					AdapterStandIn.Connect(win, "usb");
					Assert.True(Gui.Pump(() => cancelled, 30000), "the update is offered");
					Assert.True(Gui.Pump(() => !Gui.Field<Label>(win, "taskLabel").Visible && Gui.Field<Gtk.Action>(win, "disconnectAction").Sensitive));
					Assert.Equal("The adapter firmware needs to be upgraded", Gui.Field<Label>(win, "InfoLabel").Text);
					Gui.Call(win, "OnPuDfltPkgActivated", null, EventArgs.Empty);
					Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3, 90000), "the required update runs and the adapter is reconnected");
				});
				Assert.Contains("is older than that required (v0.7)", said[0]);
				Assert.Contains(said, t => t.Contains("upgraded to release \"R4.0_RC1\""));
				// After the built-in update the adapter reports SCPI version 1.0.
				Assert.Equal(1.0, Insight.PIAdapter.Instance.SCPIVersion);
				const string name = "pia_pkg_R4.0_RC1.pkg";
				using (ZipFile z = ZipFile.Read(typeof(MainWindow).Assembly.GetManifestResourceStream("InsightConfig." + name))) {
					foreach (ZipEntry e in z.Where(e => e.FileName != "manifest.xml")) {
						MemoryStream m = new MemoryStream();
						// Each entry of the built-in package is extracted with Salt plus the
						// package name and compared with what the adapter was programmed with.
						e.ExtractWithPassword(m, Salt + name);
						AssertProgrammed(e.FileName, m.ToArray());
					}
				}
			});
		}

		[Fact]
		public void UpgradeOfferedUntilDontRemind()
		{
			System.Action forget = () => {
				// Both keys are cleared before and after, so other tests and later runs start
				// without a stored answer.
				Insight.Registry.DeleteKey("UpgradeOfferDontAsk");
				Insight.Registry.DeleteKey("LastOfferedUpgradeVsn");
			};
			forget();
			try {
				AdapterStandIn.Running("0.8", win => {
					List<string> said = Answering(d => {
						if (d is ConfirmNoRemindDialog) {
							Gui.Field<CheckButton>(d, "dontAskCheck").Active = true;
						}
						return ResponseType.Cancel;
					}, s => {
						AdapterStandIn.Connect(win, "network");
						Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3, 30000));
						AdapterStandIn.Disconnect(win);
						AdapterStandIn.Connect(win, "network");
						Assert.True(Gui.Pump(() => AdapterStandIn.Drives(win) == 3, 30000));
					});
					// Only one dialog appears: ticking the box on the first offer stops the second
					// connection from asking again.
					Assert.Equal(new[] { nameof(ConfirmNoRemindDialog) }, said);
				});
			} finally {
				forget();
			}
		}

		[Fact]
		public void GateDriveUpdateFromPackage()
		{
			string dir = Images(32768, "APP-2001-T");
			// The half image is the first 16384 bytes of the 32768-byte one, so its package has
			// the wrong size.
			File.WriteAllBytes(Path.Combine(dir, "half"), File.ReadAllBytes(Path.Combine(dir, "APP-2001-T")).Take(16384).ToArray());
			string pkg = Package(dir, "gd.pkg", "R1.2", "application:AP:STM32:APP-2001-T");
			string half = Package(dir, "half.pkg", "R1.3", "application:AP:STM32:half");
			// the package is read afresh each time
			Insight.GateDriveUpdate gdu = new Insight.GateDriveUpdate(null, 0, pkg);
			string rel;
			// Release succeeds twice in a row because the package is read afresh each time.
			Assert.True(gdu.Release(out rel) && gdu.Release(out rel));
			AdapterTests.Connected(win => {
				Gui.Field<ButtonBox>(win, "vbuttonbox1").Children.OfType<ToggleButton>().First(b => b.Name.Contains("gatedrive")).Active = true;
				Func<string> app = () => Gui.Field<Insight.GateDrive>(win, "_gd")?.AppPartNumber;
				List<string> said = Answering(d => ResponseType.Ok, s => {
					Gui.ChooseFile(pkg);
					Gui.Call(win, "OnOpenGDPkgActionActivated", null, EventArgs.Empty);
					Assert.True(Gui.Pump(() => app() == "APP-2001-T", 30000), "the drive runs the new application after the rescan");
					// After a successful update the bar stops at 0.95, as asserted.
					Assert.Equal(0.95, Gui.Field<ProgressBar>(win, "gdfuProgBar").Fraction, 3);

					Gui.ChooseFile(half);
					Gui.Call(win, "OnOpenGDPkgActionActivated", null, EventArgs.Empty);
					// Three dialogs in all: the offer and its result for the good package, then
					// the failure of the short one.
					Assert.True(Gui.Pump(() => s.Count == 3 && win.Sensitive), "a package of the wrong size is refused");
				});
				Assert.Contains("R1.2", said[0]);
				Assert.Equal("The gate drive's firmware update has failed.", said[2]);
				Gui.Call(win, "OnAboutRefreshActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => Gui.Field<Toolbar>(win, "aboutToolbar").Sensitive));
				// The refresh shows the application from the good update, untouched by the failed
				// one.
				Assert.Equal("APP-2001-T", app());
			});
			Directory.Delete(dir, true);
		}
	}
}
