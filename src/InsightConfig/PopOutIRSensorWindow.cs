using Gtk;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Shows the IR thermal display in a window of its own.
	/// </summary>
	public partial class PopOutIRSensorWindow : Gtk.Window
	{
		IRSensorDisplay _ir;

		public PopOutIRSensorWindow (IRSensorDisplay ir) : base(Gtk.WindowType.Toplevel)
		{
			_ir = ir;
			Build ();
			_ir.PopOut (plotArea);
		}

		public void QueueDraws ()
		{
			plotArea.QueueDraw ();
		}

		/// <summary>
		/// Closing the window pops the plot back in; the main window then untoggles its action on
		/// IRDisplayPopped_END, which destroys this window.
		/// </summary>
		protected void OnDeleteEvent (object o, DeleteEventArgs args)
		{
			_ir.PopIn ();
			Insight.Event.RaiseEvent (Insight.Event.Values.IRDisplayPopped_END, "");
			args.RetVal = true;
		}

		protected void OnPlotAreaExposeEvent (object o, ExposeEventArgs args)
		{
			_ir.Draw ();
			_ir.Update ();
		}
	}
}
