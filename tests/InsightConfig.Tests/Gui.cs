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
