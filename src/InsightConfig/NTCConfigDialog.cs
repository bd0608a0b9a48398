using System;
using System.Collections.Generic;
using Gtk;
using Insight;

namespace InsightConfig
{
	/// <summary>
	/// Builds an NTC look-up table from B and R25 (which can also be calculated from two measured
	/// points) over a range of temperatures, hottest first. The adapter worker writes it to the
	/// drive (SyncGDNTCLUTs).
	/// </summary>
	public partial class NTCConfigDialog : Gtk.Dialog
	{
		GateDrive _gd;

		public NTCConfigDialog (GateDrive gd)
		{
			_gd = gd;
			Build ();

			// NTCLUT.AsString highlights the new resistances with this tag.
			TextTag tag = new TextTag ("new_r");
			tag.Foreground = "red";
			lutTextView.Buffer.TagTable.Add (tag);
			lutTextView.ModifyFont (Pango.FontDescription.FromString ("monospace"));

			if (gd.NtcLut != null && gd.NtcLut.Valid) {
				bSpin.Value = gd.NtcLut.B;
				r25Spin.Value = gd.NtcLut.R25;
				gd.NtcLut.AsString (lutTextView.Buffer, false);
			} else {
				lutTextView.Buffer.Text = Environment.NewLine + " This gate drive has no NTC table.";
			}
		}

		private NTCLUT MakeLUT ()
		{
			List<double> temps = new List<double> ();
			for (double t = tHighSpin.Value; t >= tLowSpin.Value; t -= tStepSpin.Value)
				temps.Add (t);
			return new NTCLUT ((int)bSpin.Value, (int)r25Spin.Value, temps.ToArray ());
		}

		/// <summary>
		/// A table of two points gives B and R25 (NTCLUT works them out from its first two entries).
		/// </summary>
		protected void OnCalcButtonClicked (object sender, EventArgs e)
		{
			NTCLUT points = new NTCLUT (new int[] { (int)(r1Spin.Value * 32), (int)(r2Spin.Value * 32) },
			                            new int[] { (int)(t1Spin.Value * 16), (int)(t2Spin.Value * 16) }, 2);
			bSpin.Value = points.B;
			r25Spin.Value = points.R25;
		}

		protected void OnPreviewButtonClicked (object sender, EventArgs e)
		{
			MakeLUT ().AsString (lutTextView.Buffer, true);
		}

		/// <summary>
		/// The drive works B and R25 out of the first two entries, so a table needs at least two.
		/// </summary>
		protected void OnButtonOkClicked (object sender, EventArgs e)
		{
			NTCLUT lut = MakeLUT ();
			if (!lut.Valid || lut.NElems < 2) {
				MessageDialog md = new MessageDialog (this, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok,
					"No table can be made from these values: it needs at least two temperatures, and the resistance at the lowest temperature must not be too large.");
				md.Run ();
				md.Destroy ();
				return;
			}
			_gd.NtcLut = lut;
			_gd.NtcLutUpdated = true;
			Destroy ();
		}

		protected void OnButtonCancelClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
