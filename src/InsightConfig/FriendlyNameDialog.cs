using System;
using Insight;

namespace InsightConfig
{
	/// <summary>
	/// Sets the gate drive's friendly name. The adapter worker writes it to the drive's UFM
	/// (SyncGDFNs); an empty name removes it, and the drive is then shown by its serial number.
	/// </summary>
	public partial class FriendlyNameDialog : Gtk.Dialog
	{
		GateDrive _gd;

		public FriendlyNameDialog (GateDrive gd)
		{
			_gd = gd;
			Build ();
			serialLabel.Text = "Name for the gate drive with serial number " + gd.SerialNumber + ":";
			nameEntry.Text = gd.FriendlyName ?? "";
		}

		protected void OnButtonOkClicked (object sender, EventArgs e)
		{
			string name = nameEntry.Text.Trim ();
			_gd.FriendlyName = (name == "") ? null : name;
			_gd.FriendlyNameUpdated = true;
			Destroy ();
		}

		protected void OnButtonCancelClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
