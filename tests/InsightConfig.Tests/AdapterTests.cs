using System;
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
		static int GateDriveButtons(MainWindow win)
		{
			return Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1").Children.Count(b => b.Name.Contains("gatedrive"));
		}

		[Fact]
		public void ConnectScanSelectAndDisconnect()
		{
			Insight.Registry.WriteKey("Connection Link", "Virtual");
			MainWindow win = new MainWindow();
			try {
				Gui.Call(win, "OnConnectActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => GateDriveButtons(win) == 3), "three demo drives get buttons");
				Gtk.ButtonBox box = Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1");
				Assert.Contains(box.Children, b => b.Name.Contains("adapter"));

				Gtk.ToggleButton gd = (Gtk.ToggleButton)box.Children.First(b => b.Name.Contains("gatedrive"));
				gd.Active = true;
				Assert.True(Gui.Pump(() => Gui.Field<Insight.GateDrive>(win, "_gd") != null));
				Gtk.TreeModel about = Gui.Field<Gtk.TreeView>(win, "aboutTV").Model;
				Assert.True(about.IterNChildren() > 3);

				Gui.Call(win, "OnDisconnectActionActivated", null, EventArgs.Empty);
				Assert.True(Gui.Pump(() => box.Children.Length == 0), "disconnect removes the buttons");
			} finally {
				win.Destroy();
			}
		}
	}
}
