using Gtk;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Shows the IV scope in a window of its own.
	/// </summary>
	public partial class PopOutTjScopeWindow : Gtk.Window
	{
		Scope _scope;

		public PopOutTjScopeWindow (Scope scope) : base(Gtk.WindowType.Toplevel)
		{
			_scope = scope;
			Build ();
			_scope.PopOut (plotArea);
		}

		public void QueueDraws ()
		{
			plotArea.QueueDraw ();
		}

		/// <summary>
		/// Closing the window pops the plot back in; the main window then untoggles its action on
		/// ScopePlotPopped_END, which destroys this window.
		/// </summary>
		protected void OnDeleteEvent (object o, DeleteEventArgs args)
		{
			_scope.PopIn ();
			Insight.Event.RaiseEvent (Insight.Event.Values.ScopePlotPopped_END, "");
			args.RetVal = true;
		}

		protected void OnPlotAreaExposeEvent (object o, ExposeEventArgs args)
		{
			_scope.Draw ();
			_scope.Update ();
		}
	}
}
