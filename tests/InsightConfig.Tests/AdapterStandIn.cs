using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// Runs a test against the adapter stand-in (stubs/AdapterStandIn, built with the tests) on free
	/// ports of 127.0.0.1: its SCPI port for the network link, and its console port for the serial link
	/// (a pty that socat links as /dev/ttyUSB&lt;console port&gt;; the project file preloads the
	/// stubs/AdapterStandIn/ptyserial.c shim into the test host) and for the USB link (the FTDI
	/// stand-in, pointed at the console port by FTDI_STANDIN_PORT).
	/// </summary>
	public static class AdapterStandIn
	{
		static int _scpi_port, _console_port;

		/// <summary>The folder where the stand-in keeps each image it receives.</summary>
		public static string Images { get; private set; }

		static string Serial {
			get { return "/dev/ttyUSB" + _console_port; }
		}

		public static int Drives(MainWindow win)
		{
			return Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1").Children.Count(b => b.Name.Contains("gatedrive"));
		}

		static Process Start(string file, string args)
		{
			Process p = Process.Start(new ProcessStartInfo(file, args) {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			p.OutputDataReceived += (s, e) => { };
			p.ErrorDataReceived += (s, e) => { };
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			return p;
		}


		/// <summary>
		/// Picks link ("network", "serial" or "usb") to the stand-in in Connection Setup and presses OK,
		/// then Connect, as the user does.
		/// </summary>
		public static void Connect(MainWindow win, string link)
		{
			ConnectionSetup cs = new ConnectionSetup();
			Gui.Field<Gtk.RadioButton>(cs, link + "Radio").Active = true;
			Gui.Field<Gtk.RadioButton>(cs, "adapterRadio").Active = true;
			Gui.Field<Gtk.Entry>(cs, "addressEntry").Text = "127.0.0.1";
			Gui.Field<Gtk.SpinButton>(cs, "portSpin").Value = _scpi_port;
			Gui.Field<Gtk.ComboBox>(cs, "serialCombo").Active = Array.IndexOf(System.IO.Ports.SerialPort.GetPortNames(), Serial);
			Gui.Call(cs, "OnOkButtonClicked", null, EventArgs.Empty);
			Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
		}

		public static void Disconnect(MainWindow win)
		{
			Gui.Call(win, "OnDisconnectActionActivated", null, EventArgs.Empty);
			Gui.Pump(() => !Insight.PIAdapter.IsConnected() && Drives(win) == 0);
		}

		/// <summary>
		/// Starts the stand-in reporting the SCPI version, runs body, then disconnects, puts the demo
		/// adapter back as the saved connection and stops what it started.
		/// </summary>
		public static void Running(string version, Action<MainWindow> body)
		{
			MainWindow win = Gui.Win;
			Process standin = null, socat = null;
			Images = Path.Combine(Path.GetTempPath(), "adapter" + Guid.NewGuid().ToString("N"));
			_scpi_port = Gui.FreePort();
			_console_port = Gui.FreePort();
			try {
				standin = Start("mono", string.Join(" ", Path.Combine(AppContext.BaseDirectory, "AdapterStandIn.exe"),
				                                    _scpi_port, _console_port, Images, version));
				Assert.True(Gui.Pump(() => Gui.Listening(_scpi_port) && Gui.Listening(_console_port), 10000), "the stand-in listens");
				socat = Start("socat", "pty,raw,echo=0,link=" + Serial + " tcp:127.0.0.1:" + _console_port);
				Assert.True(Gui.Pump(() => File.Exists(Serial), 5000), "socat links the pty");
				Environment.SetEnvironmentVariable("FTDI_STANDIN_PORT", _console_port.ToString());
				body(win);
			} finally {
				Disconnect(win);
				Insight.Registry.WriteKey("Connection Link", "Virtual");
				Insight.Registry.WriteKey("Connection Device", "Adapter");
				ConnectionSetup.UseSavedConnection();
				Environment.SetEnvironmentVariable("FTDI_STANDIN_PORT", null);
				Gui.Stop(socat);
				Gui.Stop(standin);
				File.Delete(Serial);
				if (Directory.Exists(Images)) {
					Directory.Delete(Images, true);
				}
			}
		}
	}
}
