using System;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Edits the temperature range of the IR display options it is given, in place. The display
	/// reads the range on its next draw.
	/// </summary>
	public partial class IROptionsDialog : Gtk.Dialog
	{
		IRSensorOptions _options;

		public IROptionsDialog (IRSensorOptions options)
		{
			_options = options;
			Build ();
			tMinSpin.Value = options.TRange.Min;
			tMaxSpin.Value = options.TRange.Max;
		}

		protected void OnButtonOkClicked (object sender, EventArgs e)
		{
			_options.TRange.Set (tMinSpin.Value, tMaxSpin.Value);
			Destroy ();
		}

		protected void OnButtonCancelClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
