/*
 * Shows and edits the "Vce Compensation Lower" and "Vce Compensation Upper" parameters of the
 * "Programmable Logic" configuration on two scales. Each scale shows the stored integer divided by
 * 256. Every change to a scale sends the rounded values straight to the evaluation board, but they
 * are kept only when Save is confirmed. Saving writes both parameters back as strings, pushes the
 * configuration with ToFTP, and reports success or failure. Every close path raises the
 * VceCompWindow_CLOSED event.
 */
using System;
using Gtk;


namespace InsightConfig
{		
	public partial class VceCompWindow : Gtk.Window
	{	
		VELMENEX.Configs _configs;
		VELMENEX.ConfigParam _upperp, _lowerp;
		VELMENEX.EvalBoard _board;
		
		public VceCompWindow (VELMENEX.Configs configs) : base(Gtk.WindowType.Toplevel)
		{
			// The board comes from the shared TJEvalBoard instance and is not passed in.
			_board = VELMENEX.TJEvalBoard.Instance;
			_configs = configs;
            Build ();
			
			// false until the user changes something.
			savecloseButton.Sensitive = false;
			
			// get current config params.
			VELMENEX.Config pl;
			if (! _configs.GetConfig ("Programmable Logic", out pl))
				throw new Exception ("Internal error - couldnt read configs");
			
			_lowerp = pl.GetParam ("Vce Compensation Lower");
			_upperp = pl.GetParam ("Vce Compensation Upper");
			if (_lowerp == null || _upperp == null)
				throw new Exception ("Internal error - couldnt read config params");
			
			int lower, upper;
			// Both parameters must parse as integers, or the window is not built.
			if (! int.TryParse (_lowerp.ValueAsString(), out lower) || ! int.TryParse (_upperp.ValueAsString(), out upper))
				throw new Exception ("Internal error - couldnt read config params");
			
			// A stored 384 is shown as 1.5, and saving turns it back into Math.Round(1.5 * 256) =
			// 384.
			lowerScale.Value = lower / 256.0;
			upperScale.Value = upper / 256.0;
		}
		
		protected void OnLowerScaleValueChanged (object sender, System.EventArgs e)
		{
			savecloseButton.Sensitive = true;
			UpdateBoard ();
		}

		protected void OnUpperScaleValueChanged (object sender, System.EventArgs e)
		{
			savecloseButton.Sensitive = true;
			UpdateBoard ();
		}

		/// <summary>
		/// These values reach the board without touching the stored parameters, so closing without
		/// saving leaves the configuration unchanged.
		/// </summary>
		private void UpdateBoard ()
		{
			int lower = (int)Math.Round (lowerScale.Value * 256);
			int upper = (int)Math.Round (upperScale.Value * 256);
			_board.UpdateVceCompensation (lower, upper);
		}
		
		protected void OnCloseButtonClicked (object sender, System.EventArgs e)
		{	
			Insight.Event.RaiseEvent (Insight.Event.Values.VceCompWindow_CLOSED, null);
			// The event is raised before Destroy, so listeners are notified while the window still
			// exists.
			Destroy ();
		}

		/// <summary>
		/// The title bar's close button raises the same CLOSED event; the default close then
		/// destroys the window.
		/// </summary>
		protected void OnDeleteEvent (object o, DeleteEventArgs args)
		{
			Insight.Event.RaiseEvent (Insight.Event.Values.VceCompWindow_CLOSED, null);
		}

		protected void OnSavecloseButtonClicked (object sender, System.EventArgs e)
		{
			MessageDialog m = new MessageDialog (this, DialogFlags.Modal, MessageType.Warning, 
												 ButtonsType.YesNo, "Are you sure that you want to update the compensation settings?") {
				WindowPosition = WindowPosition.Center
			};
			// Hiding the window keeps the scales out of reach while the question is open; any
			// answer but Yes makes the window visible again.
			this.Visible = false;
			
			// execute query as a modal dialog
			ResponseType response = (ResponseType)m.Run ();
			m.Destroy ();
			
			if (response != ResponseType.Yes)
			{
				this.Visible = true;
				return;
			}
			
			// convert settings to string and store in config
			int lower = (int)Math.Round (lowerScale.Value * 256);
			int upper = (int)Math.Round (upperScale.Value * 256);
			
			// The || stops early, so if the lower value is rejected the upper one is not set.
			if (! _lowerp.SetValue (lower.ToString ()) || ! _upperp.SetValue (upper.ToString ()))
				throw new Exception ("Internal error - couldnt convert params");
			
			// The window closes after either message, whether or not the write succeeded.
			if (! _configs.ToFTP ())
			{
				Console.WriteLine ("Error writing config to device!");				
				
				// error dialog
				MessageDialog m2 = new MessageDialog (this, DialogFlags.Modal, MessageType.Error, 
												  ButtonsType.Ok, 
												  "An error occured whilst updating the Tj board - please try again.");
			
				// execute query as a modal dialog
				m2.Run ();
				m2.Destroy ();
			}
			else
			{
				// success
				MessageDialog m2 = new MessageDialog (this, DialogFlags.Modal, MessageType.Info, 
												  ButtonsType.Ok,
												  "The compensation values were successfully stored on the evaluation board.");
			
				// execute query as a modal dialog
				m2.Run ();
				m2.Destroy ();
			}			

			// close
			Insight.Event.RaiseEvent (Insight.Event.Values.VceCompWindow_CLOSED, null);
			Destroy ();
		}
	}
}
