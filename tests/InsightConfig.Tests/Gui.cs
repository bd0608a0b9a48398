using System;
using System.Reflection;
using Xunit;

namespace InsightConfig.Tests
{
	/// <summary>
	/// GTK runs on one thread: every test that touches it is in this collection, which
	/// initialises GTK once and runs its tests one after another.
	/// </summary>
	[CollectionDefinition("Gtk")]
	public class GtkCollection : ICollectionFixture<GtkFixture> { }

	public class GtkFixture
	{
		public GtkFixture()
		{
			Gtk.Application.Init();
		}
	}

	public static class Gui
	{
		static MainWindow _win;

		/// <summary>
		/// The program's one main window: like the program, the tests make it once, since each
		/// window stays registered for the workers' events.
		/// </summary>
		public static MainWindow Win {
			get {
				if (_win == null) {
					_win = new MainWindow();
				}
				return _win;
			}
		}

		/// <summary>Runs the GTK main loop until cond holds or the time is up.</summary>
		public static bool Pump(Func<bool> cond, int timeout_ms = 20000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout_ms);
			while (DateTime.Now < end) {
				while (Gtk.Application.EventsPending()) {
					Gtk.Application.RunIteration();
				}
				if (cond()) {
					return true;
				}
				System.Threading.Thread.Sleep(20);
			}
			return cond();
		}

		/// <summary>
		/// Answers the next dialog of type T that opens (the program runs it modally): act gets it.
		/// </summary>
		public static void OnDialog<T>(Action<T> act) where T : Gtk.Dialog
		{
			GLib.Timeout.Add(50, () => {
				foreach (Gtk.Window w in Gtk.Window.ListToplevels()) {
					if (w is T d && d.Visible) {
						act(d);
						return false;
					}
				}
				return true;
			});
		}

		/// <summary>Picks path in the next file chooser the program opens.</summary>
		public static void ChooseFile(string path)
		{
			OnDialog<Gtk.FileChooserDialog>(d => {
				if (d.Action == Gtk.FileChooserAction.Save) {
					d.SetCurrentFolder(System.IO.Path.GetDirectoryName(path));
					d.CurrentName = System.IO.Path.GetFileName(path);
				} else {
					d.SetFilename(path);
				}
				Pump(() => false, 300);
				d.Respond(Gtk.ResponseType.Accept);
			});
		}

		public static bool Listening(int port)
		{
			try {
				using (System.Net.Sockets.TcpClient c = new System.Net.Sockets.TcpClient()) {
					c.Connect(System.Net.IPAddress.Loopback, port);
					return true;
				}
			} catch (System.Net.Sockets.SocketException) {
				return false;
			}
		}

		public static int FreePort()
		{
			System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			l.Start();
			int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static void Stop(System.Diagnostics.Process p)
		{
			if (p != null && !p.HasExited) {
				p.Kill();
				p.WaitForExit(5000);
			}
		}

		public static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
		}
	}
}
