/*
 * Checks the main window as built: the device notebook's pages, the fault report tab, the connect
 * action and drive buttons, and the About dialog's build stamp.
 */
using Xunit;

namespace InsightConfig.Tests
{
	[Collection("Gtk")]
	public class MainWindowTests
	{
		[Fact]
		public void BuildsPagesActionsAndDeviceBox()
		{
			MainWindow win = Gui.Win;
			Gtk.Notebook nb = Gui.Field<Gtk.Notebook>(win, "gdConfigNotebook");
			Assert.True(nb.NPages >= 10);
			Assert.Equal("Fault Report", Gui.Field<Gtk.Label>(win, "faultrepLabel").Text);
			Assert.NotNull(Gui.Field<Gtk.Action>(win, "connectAction"));
			Assert.NotNull(Gui.Field<Gtk.ButtonBox>(win, "vbuttonbox1"));
			Assert.Equal(3, Gui.Field<Gtk.ButtonBox>(win, "applybuttonbox").Children.Length);
		}

		[Fact]
		public void AboutShowsVersionAndBuildTime()
		{
			string comments = null;
			// The handler is registered before the action runs so that it catches the modal
			// dialog, reads its comments and answers Cancel, which lets the call return.
			Gui.OnDialog<Gtk.AboutDialog>(d => {
				comments = d.Comments;
				d.Respond(Gtk.ResponseType.Cancel);
			});
			Gui.Call(Gui.Win, "OnAboutActionActivated", null, System.EventArgs.Empty);
			Assert.Contains("(Built: 20", comments);
		}
	}
}
