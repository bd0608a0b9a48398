using Gtk;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Shows the IV scatter plot and its temperature scale in a window of their own. The main
	/// window ignores mouse events on its own area while the plot is popped out, so they are
	/// handled here.
	/// </summary>
	public partial class PopOutTjScatWindow : Gtk.Window
	{
		Scatter _scat;
		TempScale _scale;

		public PopOutTjScatWindow (Scatter scat, TempScale scale) : base(Gtk.WindowType.Toplevel)
		{
			_scat = scat;
			_scale = scale;
			Build ();
			_scat.PopOut (scatArea);
			_scale.PopOut (tempArea);
		}

		public void QueueDraws ()
		{
			scatArea.QueueDraw ();
			tempArea.QueueDraw ();
		}

		/// <summary>
		/// The scale is shown only while one device is plotted, not in the overview.
		/// </summary>
		public void ShowTemp (bool show)
		{
			tempArea.Visible = show;
		}

		/// <summary>
		/// Closing the window pops the plot back in; the main window then untoggles its action on
		/// ScatPlotPopped_END, which destroys this window.
		/// </summary>
		protected void OnDeleteEvent (object o, DeleteEventArgs args)
		{
			_scat.PopIn ();
			_scale.PopIn ();
			Insight.Event.RaiseEvent (Insight.Event.Values.ScatPlotPopped_END, "");
			args.RetVal = true;
		}

		protected void OnScatAreaExposeEvent (object o, ExposeEventArgs args)
		{
			_scat.Draw ();
			if (scatArea.IsDrawable) {
				_scat.UpdateArea ();
			}
		}

		protected void OnTempAreaExposeEvent (object o, ExposeEventArgs args)
		{
			double tj;
			if (_scat.GetDeviceTemp (out tj)) {
				_scale.Draw (tj);
			} else {
				_scale.Draw ();
			}
			_scale.UpdateArea ();
		}

		protected void OnScatAreaButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			_scat.MouseClicked ((int)args.Event.X, (int)args.Event.Y);
		}

		protected void OnScatAreaButtonReleaseEvent (object o, ButtonReleaseEventArgs args)
		{
			_scat.MouseReleased ((int)args.Event.X, (int)args.Event.Y);
		}

		protected void OnScatAreaMotionNotifyEvent (object o, MotionNotifyEventArgs args)
		{
			_scat.MouseLocation ((int)args.Event.X, (int)args.Event.Y);
		}

		protected void OnScatAreaEnterNotifyEvent (object o, EnterNotifyEventArgs args)
		{
			_scat.MousePresent (true);
		}

		protected void OnScatAreaLeaveNotifyEvent (object o, LeaveNotifyEventArgs args)
		{
			_scat.MousePresent (false);
		}
	}
}
