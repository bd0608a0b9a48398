using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// Runs a test against the TJ board stand-in (stubs/TjBoardStandIn/tjboard.py), whose config files
	/// an FTP server on 127.0.0.1:21 serves (the program fixes port 21).
	///
	/// The FTP server: if nothing listens on 127.0.0.1:21, one is started here (pyftpdlib, as CI
	/// installs it) on a fresh temp folder and stopped afterwards. If something already listens there,
	/// it is taken to be the server of the README, serving /tmp/tjftp, and is used as it is.
	/// Either way the board's drive is a fresh copy of stubs/tjboard/ftp/sda1 in a folder of its own
	/// under the served folder (the board names its drive as its FTP root), so a test never changes
	/// the shared files and runs can't collide.
	/// </summary>
	public static class TjBoard
	{
		const string SharedFtpFolder = "/tmp/tjftp";
		const string Python = "/usr/bin/python3";

		/// <summary>The running board's drive: the folder holding its config files.</summary>
		public static string Drive { get; private set; }

		static readonly List<string> _received = new List<string>();

		/// <summary>True once the board has got a command starting with cmd (it notes all but queries, ECHO, SYNC and the heartbeat).</summary>
		public static bool Received(string cmd)
		{
			lock (_received) {
				return _received.Any(c => c.StartsWith(cmd, StringComparison.Ordinal));
			}
		}

		/// <summary>The running board stand-in's process.</summary>
		public static Process BoardProcess { get; private set; }

		public static VELMENEX.EvalBoard Board {
			get { return VELMENEX.TJEvalBoard.Instance; }
		}

		public static Gtk.ToggleButton Button(MainWindow win)
		{
			return Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1").Children.OfType<Gtk.ToggleButton>().FirstOrDefault(b => b.Name.Contains("evalboard"));
		}

		static string Root()
		{
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs", "TjBoardStandIn"))) {
				dir = Path.GetDirectoryName(dir);
			}
			return dir;
		}

		static Process Start(string args)
		{
			Process p = Process.Start(new ProcessStartInfo(Python, args) {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			p.OutputDataReceived += (s, e) => {
				if (e.Data != null) {
					lock (_received) {
						_received.Add(e.Data);
					}
				}
			};
			p.ErrorDataReceived += (s, e) => { };
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			return p;
		}


		/// <summary>The text the eval-board button shows.</summary>
		public static string ButtonText(MainWindow win)
		{
			return ((Gtk.Container)Button(win).Child).Children.OfType<Gtk.Label>().First().Text;
		}

		/// <summary>
		/// Serves a fresh copy of the board's drive over FTP on 127.0.0.1:21 (starting the server if none
		/// runs), runs body with the drive's FTP root (what the board reports), then removes what it made.
		/// </summary>
		public static void Served(Action<string> body)
		{
			Process ftp = null;
			string served = SharedFtpFolder;
			if (!Gui.Listening(21)) {
				served = Path.Combine(Path.GetTempPath(), "tjftp" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(served);
				ftp = Start("-m pyftpdlib -i 127.0.0.1 -p 21 -d " + served + " -w");
				Assert.True(Gui.Pump(() => Gui.Listening(21), 10000), "the FTP server listens on 127.0.0.1:21");
			}
			Drive = Path.Combine(served, "tj" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Drive);
			foreach (string f in Directory.GetFiles(Path.Combine(Root(), "stubs", "tjboard", "ftp", "sda1"))) {
				File.Copy(f, Path.Combine(Drive, Path.GetFileName(f)));
			}
			try {
				body(Path.GetFileName(Drive));
			} finally {
				Gui.Stop(ftp);
				Directory.Delete(ftp != null ? served : Drive, true);
			}
		}

		/// <summary>
		/// Starts the board on a served drive, connects the main window to it as Preferences → Network,
		/// TJ board and Connect do, waits for its button, runs body, then disconnects, puts the demo
		/// adapter back as the saved connection and stops what it started.
		/// </summary>
		public static void Connected(Action<MainWindow> body)
		{
			Served(root => {
				MainWindow win = Gui.Win;
				lock (_received) {
					_received.Clear();
				}
				try {
					int port = Gui.FreePort();
					BoardProcess = Start(Path.Combine(Root(), "stubs", "TjBoardStandIn", "tjboard.py") + " " + port + " " + Drive);
					Assert.True(Gui.Pump(() => Received("TJ board stand-in on"), 10000), "the board stand-in starts");

					Insight.Registry.WriteKey("Connection Link", "Network");
					Insight.Registry.WriteKey("Connection Device", "TJ Board");
					Insight.Registry.WriteKey("Network Address", "127.0.0.1");
					Insight.Registry.WriteKey("Network Port", port.ToString());
					Assert.True(ConnectionSetup.UseSavedConnection());
					Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
					Assert.True(Gui.Pump(() => Button(win) != null), "the eval-board button shows");
					body(win);
				} finally {
					Gui.Call(win, "OnDisconnectActionActivated", null, EventArgs.Empty);
					Gui.Pump(() => !Board.IsConnected() && Button(win) == null);
					Insight.Registry.WriteKey("Connection Link", "Virtual");
					Insight.Registry.WriteKey("Connection Device", "Adapter");
					ConnectionSetup.UseSavedConnection();
					Gui.Stop(BoardProcess);
				}
			});
		}
	}
}
