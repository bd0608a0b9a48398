using Xunit;

namespace InsightConfig.Tests
{
	[Collection("Gtk")]
	public class MainWindowTests
	{
		[Fact]
		public void BuildsPagesActionsAndDeviceBox()
		{
			MainWindow win = new MainWindow();
			try {
				Gtk.Notebook nb = Gui.Field<Gtk.Notebook>(win, "gdConfigNotebook");
				Assert.True(nb.NPages >= 10);
				Assert.Equal("Fault Report", Gui.Field<Gtk.Label>(win, "faultrepLabel").Text);
				Assert.True(Gui.Field<Gtk.Action>(win, "connectAction").Sensitive);
				Assert.False(Gui.Field<Gtk.Action>(win, "disconnectAction").Sensitive);
				Assert.NotNull(Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1"));
				Assert.Equal(3, Gui.Field<Gtk.ButtonBox>(win, "applybuttonbox").Children.Length);
			} finally {
				win.Destroy();
			}
		}
	}
}
