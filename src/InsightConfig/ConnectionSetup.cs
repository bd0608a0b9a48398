using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using Gtk;

namespace InsightConfig
{
	/// <summary>
	/// The Preferences dialog: the link (virtual demo, network, serial or USB) and the device behind
	/// it (the adapter, or the TJ evaluation board over the network). The choice is kept in the
	/// registry; OK builds the connection from it and hands it to the adapter or the board.
	/// </summary>
	public partial class ConnectionSetup : Gtk.Window
	{
		const int ReadTimeoutMs = 1000;

		// Used until the user has chosen otherwise.
		static readonly Dictionary<string, string> defaults = new Dictionary<string, string> {
			{ "Connection Link", "Virtual" },
			{ "Connection Device", "Adapter" },
			{ "Network Address", "127.0.0.1" },
			{ "Network Port", "5025" },
			{ "Serial Port", "" },
			{ "Baud Rate", "115200" }
		};

		public ConnectionSetup () : base(Gtk.WindowType.Toplevel)
		{
			Build ();

			string[] ports = SerialPort.GetPortNames ();
			foreach (string port in ports)
				serialCombo.AppendText (port);

			string link = Setting ("Connection Link");
			networkRadio.Active = link == "Network";
			serialRadio.Active = link == "Serial";
			usbRadio.Active = link == "USB";
			tjboardRadio.Active = Setting ("Connection Device") == "TJ Board";
			addressEntry.Text = Setting ("Network Address");
			portSpin.Value = int.Parse (Setting ("Network Port"));
			serialCombo.Active = Array.IndexOf (ports, Setting ("Serial Port"));
			baudSpin.Value = int.Parse (Setting ("Baud Rate"));
			OnSettingChanged (this, EventArgs.Empty);
		}

		static string Setting (string name)
		{
			Insight.Registry.ReadKey (name, out string value);
			return value ?? defaults [name];
		}

		/// <summary>
		/// Builds the connection the registry holds and hands it on. Connect uses the adapter whenever
		/// the adapter has a connection, so the other side is cleared. False if the link can't be made
		/// (a serial port that has gone, no USB driver).
		/// </summary>
		public static bool UseSavedConnection ()
		{
			string link = Setting ("Connection Link");
			bool tjboard = link == "Network" && Setting ("Connection Device") == "TJ Board";
			SCPI.Connection con;
			try {
				if (link == "Network")
					con = new SCPI.NetworkConnection (IPAddress.Parse (Setting ("Network Address")), int.Parse (Setting ("Network Port")),
					                                  ReadTimeoutMs, tjboard ? "TJ board" : "adapter", "Network");
				else if (link == "Serial")
					con = new SCPI.SerialConnection (Setting ("Serial Port"), int.Parse (Setting ("Baud Rate")), ReadTimeoutMs);
				else if (link == "USB")
					con = new SCPI.USBConnection (int.Parse (Setting ("Baud Rate")), ReadTimeoutMs);
				else
					con = new SCPI.VirtualConnection (ReadTimeoutMs);
			} catch (Exception e) {
				Console.WriteLine ("Couldn't set up the connection: " + e.Message);
				return false;
			}

			if (tjboard) {
				Insight.PIAdapter.SetConnection (null);
				return VELMENEX.TJEvalBoard.Instance.SetConnection (con);
			}
			VELMENEX.TJEvalBoard.Instance.SetConnection (null);
			return Insight.PIAdapter.SetConnection (con);
		}

		protected void OnSettingChanged (object sender, EventArgs e)
		{
			addressEntry.Sensitive = portSpin.Sensitive = tjboardRadio.Sensitive = networkRadio.Active;
			serialCombo.Sensitive = serialRadio.Active;
			baudSpin.Sensitive = serialRadio.Active || usbRadio.Active;
			// The board is only reached over the network.
			if (!networkRadio.Active)
				adapterRadio.Active = true;
			okButton.Sensitive = networkRadio.Active ? IPAddress.TryParse (addressEntry.Text, out IPAddress a)
			                                         : !serialRadio.Active || serialCombo.Active >= 0;
		}

		protected void OnOkButtonClicked (object sender, EventArgs e)
		{
			Insight.Registry.WriteKey ("Connection Link", networkRadio.Active ? "Network" : serialRadio.Active ? "Serial"
			                                              : usbRadio.Active ? "USB" : "Virtual");
			Insight.Registry.WriteKey ("Connection Device", tjboardRadio.Active ? "TJ Board" : "Adapter");
			Insight.Registry.WriteKey ("Network Address", addressEntry.Text);
			Insight.Registry.WriteKey ("Network Port", portSpin.ValueAsInt.ToString ());
			Insight.Registry.WriteKey ("Serial Port", serialCombo.ActiveText ?? "");
			Insight.Registry.WriteKey ("Baud Rate", baudSpin.ValueAsInt.ToString ());

			if (UseSavedConnection ()) {
				Destroy ();
				return;
			}
			MessageDialog md = new MessageDialog (this, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok,
			                                      "The connection could not be set up.");
			md.Run ();
			md.Destroy ();
		}

		protected void OnCancelButtonClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
