using System;
using Gtk;

namespace InsightConfig
{
	/// <summary>
	/// A question with yes/no buttons and a "don't remind me" check box. Yes answers Ok, no answers
	/// Cancel. Ticking the box writes "yes" to the given registry key at once.
	/// </summary>
	public partial class ConfirmNoRemindDialog : Gtk.Dialog
	{
		string _registry_key;

		public bool DontAsk { get { return dontAskCheck.Active; } }

		public ConfirmNoRemindDialog (string message, string registry_key, string yes_text, string no_text, string stock_icon)
		{
			_registry_key = registry_key;
			Build ();

			messageLabel.Text = message;
			yesButton.Label = yes_text;
			noButton.Label = no_text;
			iconImage.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, stock_icon, IconSize.Dialog);
		}

		protected void OnDontAskCheckToggled (object sender, System.EventArgs e)
		{
			Insight.Registry.WriteKey (_registry_key, DontAsk ? "yes" : "no");
		}
	}
}
