using Gtk;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Shows the long-term plot in a window of its own.
	/// </summary>
	public partial class PopOutTjLTWindow : Gtk.Window
	{
		LongtermData _lt;

		public PopOutTjLTWindow (LongtermData lt) : base(Gtk.WindowType.Toplevel)
		{
			_lt = lt;
			Build ();
			_lt.PopOut (plotArea);
		}

		public void QueueDraws ()
		{
			plotArea.QueueDraw ();
		}

		/// <summary>
		/// Closing the window pops the plot back in; the main window then untoggles its action on
		/// LTPlotPopped_END, which destroys this window.
		/// </summary>
		protected void OnDeleteEvent (object o, DeleteEventArgs args)
		{
			_lt.PopIn ();
			Insight.Event.RaiseEvent (Insight.Event.Values.LTPlotPopped_END, "");
			args.RetVal = true;
		}

		protected void OnPlotAreaExposeEvent (object o, ExposeEventArgs args)
		{
			_lt.Draw ();
			_lt.Update ();
		}
	}
}
