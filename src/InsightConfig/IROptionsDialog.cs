using System;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Edits the temperature range of the IR display options it is given: OK hands it to the
	/// display, which refuses an empty or inverted range and reads the range on its next draw.
	/// </summary>
	public partial class IROptionsDialog : Gtk.Dialog
	{
		IRSensorDisplay _display;

		public IROptionsDialog (IRSensorOptions options, IRSensorDisplay display)
		{
			_display = display;
			Build ();
			tMinSpin.Value = options.TRange.Min;
			tMaxSpin.Value = options.TRange.Max;
		}

		protected void OnButtonOkClicked (object sender, EventArgs e)
		{
			_display.SetTRange (tMinSpin.Value, tMaxSpin.Value);
			Destroy ();
		}

		protected void OnButtonCancelClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
