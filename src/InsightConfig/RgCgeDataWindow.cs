using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Insight;

namespace InsightConfig
{
	/// <summary>
	/// Shows the drive's Rg/Cge tables (the combo entries of its configuration) and replaces them
	/// with tables loaded from XML files. Writing puts them into the drive's UFM files and asks the
	/// adapter worker to sync the file system (SyncGDFSs).
	/// </summary>
	public partial class RgCgeDataWindow : Gtk.Window
	{
		// GateDrive property and configuration parameter name, and the UFM file holding the table.
		static readonly Dictionary<string, FSFileType> _tables = new Dictionary<string, FSFileType> {
			{ "rg_on", FSFileType.RgOnValues },
			{ "rg_off", FSFileType.RgOffValues },
			{ "rg_soft_off", FSFileType.RgSoftOffValues },
			{ "gate_emitter_caps", FSFileType.CgeValues },
			{ "high_vce_rg_off", FSFileType.HighVceRgOffValues }
		};

		GateDrive _gd;
		List<ConfigParameter> _params;
		Dictionary<string, ResistorSettings> _loaded = new Dictionary<string, ResistorSettings> ();

		public RgCgeDataWindow (GateDrive gd) : base (Gtk.WindowType.Toplevel)
		{
			_gd = gd;
			Build ();
			_params = gd.Config.Params.Where (p => _tables.ContainsKey (p.Name)).ToList ();
			foreach (ConfigParameter p in _params)
				tableCombo.AppendText (p.Description);
			writeButton.Sensitive = false;
			tableCombo.Active = 0;
		}

		ConfigParameter ActiveParam { get { return _params [tableCombo.Active]; } }

		void ShowTable ()
		{
			string name = ActiveParam.Name;
			ResistorSettings rs;
			string text;
			if (_loaded.TryGetValue (name, out rs)) {
				text = "Loaded from file, not yet written:";
			} else {
				rs = (ResistorSettings)_gd.GetType ().GetProperty (name).GetValue (_gd, null);
				text = "On the gate drive:";
			}
			if (rs != null)
				foreach (KeyValuePair<int, string> kv in rs.Entries ())
					text += Environment.NewLine + String.Format ("{0,4}:  {1}", kv.Key, kv.Value);
			dataTextView.Buffer.Text = text;
		}

		protected void OnTableComboChanged (object sender, EventArgs e)
		{
			if (tableCombo.Active >= 0)
				ShowTable ();
		}

		protected void OnLoadButtonClicked (object sender, EventArgs e)
		{
			string fn = LanviVel.Files.GetOpenFileNameSelector ("Choose the " + ActiveParam.Description + " data file",
				LanviVel.Files.MakeXmlFileFilter ());
			if (fn == null)
				return;

			ResistorSettings rs = new ResistorSettings (ActiveParam.Units);
			if (!rs.FromXMLFile (fn)) {
				MessageDialog md = new MessageDialog (this, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok,
					"The file " + fn + " is not a valid data file.");
				md.Run ();
				md.Destroy ();
				return;
			}
			_loaded [ActiveParam.Name] = rs;
			writeButton.Sensitive = true;
			ShowTable ();
		}

		/// <summary>
		/// A drive without a file system gets a new one holding its switching configuration, as
		/// the worker does for a name. Each table replaces the file of its type, and the matching
		/// parameter's range follows the new table.
		/// </summary>
		protected void OnWriteButtonClicked (object sender, EventArgs e)
		{
			if (_gd.FS == null) {
				UFMFS fs = new UFMFS (PIAdapter.Instance.GetConnection (), _gd.Index);
				byte[] cfg = _gd.Config.ToByteArray ();
				fs.AddFile (0, cfg.Length, FSFileType.SwitchingConfig, cfg);
				_gd.SetFS (fs);
			}

			foreach (KeyValuePair<string, ResistorSettings> kv in _loaded) {
				byte[] content;
				UFMFile f;
				kv.Value.ToBinaryArray (out content);
				while ((f = _gd.FS.Files.FirstOrDefault (x => x.Type == _tables [kv.Key])) != null)
					_gd.FS.RemoveFile (f);
				if (!_gd.FS.AddFile (content.Length, _tables [kv.Key], content)) {
					MessageDialog md = new MessageDialog (this, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok,
						"There is no room left on the gate drive for the " + kv.Key + " data.");
					md.Run ();
					md.Destroy ();
					return;
				}
				_gd.GetType ().GetProperty (kv.Key).SetValue (_gd, kv.Value, null);
				ConfigParameter p = _params.First (x => x.Name == kv.Key);
				p.Min = kv.Value.Min ();
				p.Max = kv.Value.Max ();
			}
			_gd.FS.RequestSync (Insight.Event.Values.CfgData_UPDATED, "Rg/Cge data written to gate drive " + _gd.SerialNumber,
				Insight.Event.Values.CfgData_FAILED, "Writing the Rg/Cge data to gate drive " + _gd.SerialNumber + " failed");
			Destroy ();
		}

		protected void OnCloseButtonClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
