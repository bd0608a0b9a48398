/*
 * Event handlers for the main window: about-page refresh and save, the adapter network form,
 * gate-drive firmware and file-system transfers, notebook page switching, the live-measurement
 * lists with their XML save/load and log file, and the IV and temperature data callbacks. Most
 * handlers first call UserActiveOnGUI on the PIAdapter singleton and then act on _gd, the gate
 * drive selected in the window. measparamTreeview lists the parameters still available for _gd,
 * and measurementTreeView holds the active measurements for any drive, with the drive stored in
 * each row. Rows move between the two lists under a lock on the model, and SetMeasControls then
 * updates the actions that depend on the active list and on _measurement_writer. TJIRDataCallback
 * caches averaged temperatures in fields that TJDataCallback reads when it builds each IV sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Gtk;
using Insight;
using InsightConfig;
using LanviVel;
using LanviVel.GUI;

using System.Xml.Linq;
using System.Xml.Serialization;

public partial class MainWindow : Gtk.Window
{
    #region action signal handlers
    /// <summary>
    /// The refresh target depends on the notebook view shown. Either adapter view refreshes the
    /// adapter information; any other view refreshes the selected drive by its index, and nothing
    /// happens when no drive is selected. The about toolbar is made insensitive here and this
    /// method does not re-enable it.
    /// </summary>
    protected void OnAboutRefreshActionActivated(object sender, EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI ();

			if (_curr_nbview == _adapter_nbview || _curr_nbview == _adapter_gw_nbview) {

				aboutToolbar.Sensitive = false;
				PIAdapter.Instance.RefreshAdapterInfo ();
				SetInfoProgressBar (0.5);
				InfoLabel.Text = "Refreshing adapter about information...";
			} else {

				if (_gd != null) {
					aboutToolbar.Sensitive = false;
					PIAdapter.Instance.RefreshGDInfo (_gd.Index);
				}
			}
		}

		/// <summary>
		/// Writes every top-level row of the about tree view to a .txt file as "key: value" lines
		/// with the keys right-aligned. The progress bar and label are reset first, so a cancelled
		/// file dialog leaves them empty.
		/// </summary>
		protected void OnAboutSaveActionActivated (object sender, EventArgs e)
		{
			SetInfoProgressBar (0.0);
			InfoLabel.Text = "";
			
			PIAdapter.Instance.UserActiveOnGUI ();

			string fname = LanviVel.Files.GetSaveFileNameSelector (
				"Enter the filename to save the information to",
				LanviVel.Files.MakeTxtFileFilter ()
			);

			if (fname != null) {
				// Any other extension is replaced, so "info.log" and "info" both become
				// "info.txt".
				if (System.IO.Path.GetExtension (fname) != ".txt") {
					fname = System.IO.Path.ChangeExtension (fname, ".txt");
				}

				bool success;
				var treemodel = aboutTV.Model;

				TreeIter iter;
				var output = new List<KeyValuePair<string, string>> ();
				int max_key_len = 0;
				string text = "";

				// Only top-level rows are counted and visited. Column 0 is read as the key and
				// column 1 as the value, both cast to string. With an empty model the loop does
				// not run, and an empty file is written.
				treemodel.GetIterFirst (out iter);
				for (int i = 0; i < treemodel.IterNChildren (); i++) {
					var key = (string)treemodel.GetValue (iter, 0);
					var val = (string)treemodel.GetValue (iter, 1);
					output.Add (new KeyValuePair<string, string> (key, val));
					max_key_len = Math.Max (max_key_len, key.Length);
					treemodel.IterNext (ref iter);
				}

				foreach (var kvp in output) {
					// The key width is the longest key length. For keys "IP" and "Serial" the
					// width is 6, so "IP" is written as four spaces and "IP: value", and the
					// colons line up.
					text += string.Format ("{0," + max_key_len.ToString () + "}: {1}" + Environment.NewLine, kvp.Key, kvp.Value);
				}

				try {
					File.WriteAllText (fname, text);
					success = true;
				} catch (Exception fae) when (fae is IOException || fae is UnauthorizedAccessException) {
					InfoLabel.Text = "Information save to file failed";
					var dialog = new MessageDialog (
						this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
						"The file " + fname + " could not be written. The error was:\n" + fae.Message);
					dialog.Run ();
					dialog.Destroy ();
					return;
				}

				if (success) {
					InfoLabel.Text = "Information written to file " + System.IO.Path.GetFileName (fname);
				} else {
					InfoLabel.Text = "Information save to file failed";
					var dialog = new MessageDialog (
						this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
						"Saving information to " + fname + " failed");
					dialog.Run ();
					dialog.Destroy ();
				}

				SetInfoProgressBar (1.0);
			}
		}

		/// <summary>
		/// Changing the combo passes true, so the entries are reloaded from the adapter's stored
		/// settings. The three entry handlers pass false, so typed text is kept and only validated.
		/// </summary>
		protected void OnNetComboChanged (object sender, EventArgs e)
		{
			UpdateNetInfo (true);
		}

		protected void OnNetEntryIPChanged (object sender, EventArgs e)
		{
			UpdateNetInfo (false);
		}

		protected void OnNetEntrySubnetChanged (object sender, EventArgs e)
		{
			UpdateNetInfo (false);
		}

		protected void OnNetEntryGwChanged (object sender, EventArgs e)
		{
			UpdateNetInfo (false);
		}

		/// <summary>
		/// Fills the network form from the adapter's stored configuration. Combo index 1 means DHCP
		/// and index 0 means static addresses. Apply starts disabled because the form matches the
		/// stored settings.
		/// </summary>
		private void PopulateNetInfo ()
		{
			var a = PIAdapter.Instance;

			netCombo.Active = a.NetCfgUseDHCP ? 1 : 0;

			netEntryIP.Sensitive = !a.NetCfgUseDHCP;
			netEntrySubnet.Sensitive = !a.NetCfgUseDHCP;
			netEntryGw.Sensitive = !a.NetCfgUseDHCP;

			netEntryIP.Text = a.NetCfgUseDHCP ? "Automatic" : a.NetCfgIPAddress.ToString ();
			netEntrySubnet.Text = a.NetCfgUseDHCP ? "Automatic" : a.NetCfgNetMask.ToString ();
			netEntryGw.Text = a.NetCfgUseDHCP ? "Automatic" : a.NetCfgDefGateway.ToString ();

			netImgIP.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);
			netImgSubnet.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);
			netImgGw.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);

			dhcpLabelWarn.UseMarkup = true;
			dhcpLabelWarn.Markup = "<big><b>WARNING (DHCP Configuration)</b></big>\n\n" +
				"If the ethernet port is not connected to a network or if the network does not support DHCP configuration, " +
				"the adapter will take approximately <b>three minutes</b> to boot up, during which time it will <b>not</b> be usuable.";
			dhcpLabelWarn.Visible = a.NetCfgUseDHCP;
			dhcpImageWarn.Visible = a.NetCfgUseDHCP;

			applyNetSettings.Sensitive = false;
		}

		/// <summary>
		/// Validates the network form after any edit, updates the icons and sensitivity, and
		/// enables Apply only for a valid form that differs from the adapter's stored settings.
		/// </summary>
		private void UpdateNetInfo (bool combo_changed)
		{
			bool use_dhcp = netCombo.Active == 1;
			bool enable_button = true;
			var a = PIAdapter.Instance;

			PIAdapter.Instance.UserActiveOnGUI ();

			Console.WriteLine ("UpdateNetInfo called with combo_changed :" + combo_changed.ToString ());
			// Setting Text below raises Changed on these entries, which would call this method
			// again. The handlers are detached here and attached again at the end of the method.
			netEntryIP.Changed -= this.OnNetEntryIPChanged;
			netEntrySubnet.Changed -= this.OnNetEntrySubnetChanged;
			netEntryGw.Changed -= this.OnNetEntryGwChanged;

			if (!use_dhcp) {
				/* not DHCP selected */

				if (combo_changed) {
					// Switching from DHCP to static replaces the "Automatic" placeholder with the
					// stored addresses, so the user edits real values.
					netEntryIP.Text = a.NetCfgIPAddress.ToString ();
					netEntrySubnet.Text = a.NetCfgNetMask.ToString ();
					netEntryGw.Text = a.NetCfgDefGateway.ToString ();
				}

				System.Net.IPAddress ignore;

				// Each field gets a tick or a cross icon. Any field that fails IPAddress.TryParse
				// keeps Apply disabled, and TryParse accepts both IPv4 and IPv6 text.
				if (System.Net.IPAddress.TryParse (netEntryIP.Text, out ignore)) {
					netImgIP.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);
				} else {
					netImgIP.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-cancel", IconSize.Menu);
					enable_button = false;
				}

				if (System.Net.IPAddress.TryParse (netEntrySubnet.Text, out ignore)) {
					netImgSubnet.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);
				} else {
					netImgSubnet.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-cancel", IconSize.Menu);
					enable_button = false;
				}

				if (System.Net.IPAddress.TryParse (netEntryGw.Text, out ignore)) {
					netImgGw.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-apply", IconSize.Menu);
				} else {
					netImgGw.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-cancel", IconSize.Menu);
					enable_button = false;
				}
			} else {
				/* DHCP selected */

				netEntryIP.Text = "Automatic";
				netEntrySubnet.Text = "Automatic";
				netEntryGw.Text = "Automatic";
			}

			netImgIP.Visible = !use_dhcp;
			netImgSubnet.Visible = !use_dhcp;
			netImgGw.Visible = !use_dhcp;

			netEntryIP.Sensitive = !use_dhcp;
			netEntrySubnet.Sensitive = !use_dhcp;
			netEntryGw.Sensitive = !use_dhcp;

			dhcpLabelWarn.Visible = use_dhcp;
			dhcpImageWarn.Visible = use_dhcp;

			netCombo.Sensitive = true;

			// The comparison uses the entry text against the stored addresses' ToString. For
			// example, if the adapter is static and the user retypes the same IP, all three texts
			// match and Apply stays off. Selecting DHCP while the adapter already uses DHCP also
			// gives false.
			bool are_we_changing_settings = (
			                    (use_dhcp && !a.NetCfgUseDHCP) ||
			                    (!use_dhcp &&
				((a.NetCfgUseDHCP) ||
				 (netEntryIP.Text != a.NetCfgIPAddress.ToString ()) ||
				 (netEntrySubnet.Text != a.NetCfgNetMask.ToString ()) ||
				 (netEntryGw.Text != a.NetCfgDefGateway.ToString ())))
			                );

			applyNetSettings.Sensitive = enable_button && are_we_changing_settings;

			netEntryIP.Changed += this.OnNetEntryIPChanged;
			netEntrySubnet.Changed += this.OnNetEntrySubnetChanged;
			netEntryGw.Changed += this.OnNetEntryGwChanged;
		}

		/// <summary>
		/// With DHCP selected this calls the parameterless ConfigNetwork. Otherwise all three
		/// entries are parsed again, and a command is issued only when every entry parses. On
		/// success the whole form, combo included, is locked and the progress bar is set to 0.5;
		/// this method does not unlock it.
		/// </summary>
		protected void OnApplyNetSettingsActivated (object sender, EventArgs e)
		{
			bool use_dhcp = netCombo.Active == 1;
			var a = PIAdapter.Instance;
			bool issued_cmd = false;

			PIAdapter.Instance.UserActiveOnGUI ();

			if (use_dhcp) {
				/* DHCP selected */

				issued_cmd = a.ConfigNetwork ();

			} else {
				/* not DHCP selected */

				System.Net.IPAddress ip;
				System.Net.IPAddress subnet;
				System.Net.IPAddress gw;

				if (System.Net.IPAddress.TryParse (netEntryIP.Text, out ip) &&
					System.Net.IPAddress.TryParse (netEntrySubnet.Text, out subnet) &&
					System.Net.IPAddress.TryParse (netEntryGw.Text, out gw)) {
					issued_cmd = a.ConfigNetwork (ip, subnet, gw);
				}
			}

			if (issued_cmd) {

				applyNetSettings.Sensitive = false;

				netEntryIP.Sensitive = false;
				netEntrySubnet.Sensitive = false;
				netEntryGw.Sensitive = false;
				netCombo.Sensitive = false;

				SetInfoProgressBar (0.5);
				InfoLabel.Text = "Applying network settings..";

			} else {
				var dialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
					"Setting the network settings failed!\n" + "Please try again.");
				dialog.Run ();
				dialog.Destroy ();
			}
		}

			/// <summary>
			/// Checks the chosen package with GDUpgradeInfo, which also returns the release name.
			/// The user must then confirm with Ok, and any other response, such as closing the
			/// dialog, cancels. Only after that is UpgradeGD started for the selected drive's
			/// index.
			/// </summary>
			protected void OnOpenGDPkgActionActivated(object sender, EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI ();

			string fname = LanviVel.Files.GetOpenFileNameSelector (
				"Choose the package file to open",
				LanviVel.Files.MakePkgFileFilter ()
			);

			if (fname != null) {
				string release;
				var adap = PIAdapter.Instance;

				bool valid_pkg = adap.GDUpgradeInfo (fname, out release);

				if (!valid_pkg) {
					var dialog2 = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
						"The package file appears to be invalid.");
					dialog2.Run ();
					dialog2.Destroy ();
					return;
				}

				var dialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Warning, ButtonsType.OkCancel,
					"The gate drive's firmware will be upgraded to release \"" + release + "\".\n\n" +
					"Do you want to continue?"
				);

				var response = (ResponseType)dialog.Run ();
				dialog.Destroy ();

				if (response != ResponseType.Ok) {
					return;
				}

				if (!adap.UpgradeGD (fname, _gd.Index)) {
					var dialog3 = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Warning, ButtonsType.Ok,
						"An error occured and the update was cancelled.\n\n" +
						"Please try again. Contact Caldatro support for assistance if errors persist."
					);
					  dialog3.Run ();
					  dialog3.Destroy ();
				}
			}
		}

	  /// <summary>
	  /// Opens a data window for the selected drive; the window object is not kept by this class.
	  /// </summary>
	  protected void OnUpdateDataActionActivated(object sender, EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI ();

			var wnd = new RgCgeDataWindow (_gd);
			wnd.Activate ();
		}

		/// <summary>
		/// Only stores the chosen path in the selected drive's FSDumpFN property. A name with no
		/// extension gets ".ufm", and a name with another extension keeps it.
		/// </summary>
		protected void OnExportFSActionActivated(object sender, EventArgs e)
		{
			var fn = LanviVel.Files.GetSaveFileNameSelector (
				"Select file to save FS content to..",
				LanviVel.Files.MakeUfmFileFilter ()
			);

			if (String.IsNullOrEmpty(System.IO.Path.GetExtension(fn)))
			{
				fn = System.IO.Path.ChangeExtension (fn, ".ufm");
			}

			// Make sure Diagnose tab does not steal the message
			PIAdapter.Instance.UserActiveOnGUI ();

			if (fn != null)
			{
				_gd.FSDumpFN = fn;
			}
		}

		/// <summary>
		/// Like the export handler, this only assigns the chosen path, here to FSLoadDumpFN on the
		/// selected drive.
		/// </summary>
		protected void OnImportFSActionActivated(object sender, EventArgs e)
		{
			var fn = LanviVel.Files.GetOpenFileNameSelector (
				"Select file to load FS content from..",
				LanviVel.Files.MakeUfmFileFilter ()
			);

			// Make sure Diagnose tab does not steal the message
			PIAdapter.Instance.UserActiveOnGUI ();

			if (fn != null) {
				_gd.FSLoadDumpFN = fn;
			}
		}

		protected void OnGdConfigNotebookSwitchPage (object o, SwitchPageArgs args)
		{
			PIAdapter.Instance.UserActiveOnGUI ();

			// This applies only while the fault-report timer exists. Reaching the fault report
			// page stops and drops the timer, resets the tab label markup and clears the drive's
			// new-event flag.
			if (_fr_toggle_timer != null && gdConfigNotebook.Page == DeviceNotebook.FaultReportPage) {
				_fr_toggle_timer.Stop ();
				_fr_toggle_timer = null;
				faultrepLabel.LabelProp = "<span>Fault Report</span>";
				_gd.EventSummary.ClearNewEventFlag ();
			}


			// Entering the measurements page marks every drive with RequestedNalpDisabled and
			// turns auto-scan off, then shows the scan action.
			if (gdConfigNotebook.Page == DeviceNotebook.MeasurementsPage) {

				foreach (var gd in PIAdapter.Instance.GateDrives) {
					gd.RequestedNalpDisabled = true;
				}

				PIAdapter.Instance.AutoScan (false);
				scanAction.VisibleHorizontal = true;

			} else if (gdConfigNotebook.Page == DeviceNotebook.IVNotebookPage || gdConfigNotebook.Page == DeviceNotebook.IVPage) {
				// 9 == tj_iv_nbook
				// 7 == tj_iv_page

				StartIVScatTimer ();
			}

			// When we leave the measurement tab..
			if (_last_nb_page == DeviceNotebook.MeasurementsPage) {

				// Leaving the measurements page clears the flag on every drive. Auto-scan resumes
				// only when SCPIVersion is at least 0.8 and exactly one SCPI instance exists;
				// otherwise it stays off and the scan action stays visible.
				foreach (var gd in PIAdapter.Instance.GateDrives) {
					gd.RequestedNalpDisabled = false;
				}

				if (PIAdapter.Instance.SCPIVersion >= 0.8 && PIAdapter.Instance.SCPIInstances == 1) {
					_inhibit_scan_result = false;
					PIAdapter.Instance.AutoScan (true);
					scanAction.VisibleHorizontal = false;
				}
				// and stop storing measurements, if we were
				if (_measurement_writer != null) {
					// Any open measurement log is closed whenever the measurements page is left,
					// and the user is told so.
					_measurement_writer.Close ();
					_measurement_writer.Dispose ();
					_measurement_writer = null;
					measlogLabel.Visible = false;
					var dialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Info, ButtonsType.Ok,
						"The measurement log file has been closed.");
					dialog.Run ();
					dialog.Destroy ();
				}


			}

			// This must be set last, so the next switch can tell which page was left.
			_last_nb_page = gdConfigNotebook.Page;
		}

		/// <summary>
		/// Scans _gd_infos in order and returns the CfgModel of the first entry whose key equals
		/// the drive's IPv6Address. It returns null when no entry matches.
		/// </summary>
		public TreeModel GetGDTreeModel (GateDrive gd)
		{
			foreach (var kvp in _gd_infos) {

				if (kvp.Key == gd.IPv6Address) {
					return kvp.Value.CfgModel;
				}
			}
			return null;
		}

		protected void OnFnActionActivated (object sender, EventArgs e)
		{
			var fnd = new FriendlyNameDialog (_gd);
			fnd.Activate ();
		}

		/// <summary>
		/// Clears the drive's event occurrences, then rewrites the event-summary text view from the
		/// cleared summary. Nothing happens when no drive is selected.
		/// </summary>
		protected void OnEvsummClearNewActionActivated(object sender, EventArgs e)
		{
			_gd?.EventSummary.ClearOccurrances ();
			if (_gd != null) {
				_gd.EventSummaryTextReport (evsumm_tv.Buffer);
			}
		}

		#endregion

    /// <summary>
    /// Shows the value with a fixed number of decimals: Digits 2 and value 3.14159 display as
    /// "3.14". RetVal 1 tells GTK that this handler has set the text itself.
    /// </summary>
    protected void OnSpinOutput(object o, OutputArgs args)
    {
        var spb = o as Gtk.SpinButton;
        spb.Text = spb.Adjustment.Value.ToString ("F" + spb.Digits.ToString ());
        args.RetVal = 1;
    }

    /// <summary>
    /// Text that does not parse as a double keeps the current adjustment value instead of raising
    /// an input error. Parsing follows the current culture's number format.
    /// </summary>
    protected void OnSpinInput(object o, InputArgs args)
    {
        double value;
        var spb = o as Gtk.SpinButton;
        if (double.TryParse (spb.Text, out value)) {
            args.NewValue = value;
        } else {
            args.NewValue = spb.Adjustment.Value;
        }
        args.RetVal = 1;
    }

    protected void OnAddMeasButtonClicked(object sender, EventArgs e)
    {
        AddMeasParamFromActive (measparamTreeview);
    }

    /// <summary>
    /// Moves the selected row from the available list to the active list for the selected drive.
    /// The row is taken off the available list before the drive calls. If AddLiveMeasurement or
    /// GetLiveMeasurement fails, the parameter is not appended to the active list.
    /// </summary>
    private void AddMeasParamFromActive(Gtk.TreeView tv)
    {
        PIAdapter.Instance.UserActiveOnGUI ();

        // The lock only serializes with other code that locks the same model object.
        lock (tv.Model) {

            CoAPResource param;
            if (ParamListTreeView.RemoveActiveParam (tv, out param)) {
                var measmodel = (Gtk.ListStore)measurementTreeView.Model;

                CoAPCapParams capparams;
                if (_gd.AddLiveMeasurement (param) && _gd.GetLiveMeasurement (param, out capparams)) {
                    measmodel.AppendValues (param, capparams, _gd);
                }
            }
        }
        SetMeasControls ();
    }

    /// <summary>
    /// Same as the overload above, but the row is inserted at the x, y position in
    /// measurementTreeView through InsertActiveParam. A failed insert is only written to the
    /// console.
    /// </summary>
    private void AddMeasParamFromActive(Gtk.TreeView tv, int x, int y)
    {
        PIAdapter.Instance.UserActiveOnGUI ();

        lock (tv.Model) {

            CoAPResource param;
            if (ParamListTreeView.RemoveActiveParam (tv, out param)) {
                var measmodel = (Gtk.ListStore)measurementTreeView.Model;

                CoAPCapParams capparams;
                if (_gd.AddLiveMeasurement (param) && _gd.GetLiveMeasurement (param, out capparams)) {
                    if (!MeasurementTreeView.InsertActiveParam (measurementTreeView, x, y, param, capparams, _gd))
                        Console.WriteLine ("Error during insertion!");
                }
            }
        }
        SetMeasControls ();
    }

    /// <summary>
    /// The drive comes from the removed row, not from _gd, so it may be a different drive. The
    /// parameter goes back to the available list only when that drive is the selected one, because
    /// that list shows only _gd's parameters.
    /// </summary>
    protected void OnRmMeasButtonClicked(object sender, EventArgs e)
    {
        PIAdapter.Instance.UserActiveOnGUI ();

        lock (measurementTreeView.Model) {

            CoAPResource param;
            GateDrive gd;

            if (MeasurementTreeView.RemoveActiveParam (measurementTreeView, out param, out gd)) {
                var parammodel = (Gtk.ListStore)measparamTreeview.Model;

                if (!gd.RemoveLiveMeasurement (param))
                    Console.WriteLine ("Error removing measurement!");

                // Only want to add to this list if this is our currently selected drive
                if (gd == _gd) {
                    parammodel.AppendValues (param);
                }
            }
        }
        SetMeasControls ();
    }

    /// <summary>
    /// Each drive's LiveMeasurements is copied with ToList before the loop, because RmLiveMeasParam
    /// removes items during it. SetMeasControls runs for each removal and once more at the end.
    /// </summary>
    private void RmAllLiveMeasParams()
    {
        foreach (var gd in PIAdapter.Instance.GateDrives) {
            foreach (var r in gd.LiveMeasurements.ToList ()) {
                RmLiveMeasParam (r, gd);
            }
        }
        SetMeasControls ();
    }

    /// <summary>
    /// Removes one parameter for one drive from the active list and from the drive. If the
    /// parameter is not in the active list, nothing else changes.
    /// </summary>
    private void RmLiveMeasParam(CoAPResource r, GateDrive gd)
    {
        lock (measurementTreeView.Model) {
            if (MeasurementTreeView.RemoveParam (measurementTreeView, r, gd)) {
                var parammodel = (Gtk.ListStore)measparamTreeview.Model;

                if (!gd.RemoveLiveMeasurement (r))
                    Console.WriteLine ("Error removing measurement!");

                // Only want to add to this list if this is our currently selected drive
                if (gd == _gd) {
                    parammodel.AppendValues (r);
                }
            }
        }
        SetMeasControls ();
    }

    /// <summary>
    /// Saves the friendly names of the active measurements as XML in a SavedActiveMeasParams
    /// object. Any exception is logged to the console and gives false.
    /// </summary>
    public bool SaveActiveMeasurementsToFile(string filename)
    {
        var s = new XmlSerializer (typeof(SavedActiveMeasParams));
        var d = new SavedActiveMeasParams ();
        d.Measurements = MeasurementTreeView.ListFriendlyNames (measurementTreeView);

        try {
            using (TextWriter writer = new StreamWriter(filename)) {
                s.Serialize (writer, d);
                writer.Close ();
                return true;
            }
        } catch (Exception e) {
            Console.WriteLine ("meas to file: caught exception: " + e);
            return false;
        }
    }

    /// <summary>
    /// Loads in two passes. The first pass resolves every saved entry to a drive by port and to a
    /// resource by friendly name, without changing the lists. The second pass clears all active
    /// measurements and adds the resolved ones. Entries whose port has no drive are skipped, but a
    /// resource the drive does not have aborts the whole load with a dialog, leaving the current
    /// lists as they were. A missing file or invalid XML is caught and gives false.
    /// </summary>
    public bool LoadActiveMeasurementsFromFile(string filename)
    {
        var s = new XmlSerializer(typeof(SavedActiveMeasParams));

        try {
            SavedActiveMeasParams d;
            using (TextReader reader = new StreamReader(filename)) {
                d = (SavedActiveMeasParams)s.Deserialize(reader);
                reader.Close();
            }

            var toadd = new System.Collections.Generic.List<Tuple<CoAPResource, Insight.GateDrive>>();
            foreach (var m in d.Measurements) {
                // For example, with saved entries on ports 1 and 3 and a drive only on port 1, the
                // port 3 entry is logged and dropped and the port 1 entry is loaded.
                var g = Insight.PIAdapter.Instance.GateDrives.FirstOrDefault (h => h.PortNumber == m.GDPort);
                if (g == null) {
                    Console.WriteLine ("Ditching measurement " + m.Name + " as no drive on port " + m.GDPort.ToString ());
                    continue;
                }
                var p = g.ResourceDB.Measurements.FirstOrDefault (q => q.FriendlyName == m.Name);
                if (p == null) {
                    var str = "Load failed - the measurement resource \"" + m.Name + "\" is not supported by the gate drive." +
                        "on port " + m.GDPort.ToString ();
                    Console.WriteLine (str);
                    var dialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Error,
                        ButtonsType.Ok, str);
                    dialog.Run ();
                    dialog.Destroy ();
                    return false;
                }
                toadd.Add (new Tuple<CoAPResource, Insight.GateDrive>(p, g));
            }

            // Existing measurements are cleared only after every entry has resolved, so a failed
            // load does not empty the active list.
            RmAllLiveMeasParams ();

            lock (measparamTreeview.Model) {
                foreach (var t in toadd) {
                    var new_param = t.Item1;
                    var new_drive = t.Item2;

                    // Parameters of the selected drive are also removed from the available list,
                    // so they are not listed as both available and active.
                    if (_gd == new_drive) {
                        if (!ParamListTreeView.RemoveParam (measparamTreeview, new_param))
                            Console.WriteLine ("WARNING! Couldnt remove measurement?");
                    }

                    var measmodel = (Gtk.ListStore)measurementTreeView.Model;
                    CoAPCapParams capparams;
                    if (new_drive.AddLiveMeasurement (new_param) && new_drive.GetLiveMeasurement (new_param, out capparams)) {
                        measmodel.AppendValues (new_param, capparams, new_drive);
                    }
                }
            }

            return true;
        } catch (Exception e) {
            Console.WriteLine ("LoadActiveMeasurementsFromFile: caught exception: " + e);
            return false;
        }
    }

    /// <summary>
    /// SetMeasControls runs even when the file dialog is cancelled, refreshing the measurement
    /// actions.
    /// </summary>
    protected void OnLoadMeasActionActivated(object sender, EventArgs e)
    {
        SetInfoProgressBar (0.0);
        InfoLabel.Text = "";
        PIAdapter.Instance.UserActiveOnGUI ();

        string fname = LanviVel.Files.GetOpenFileNameSelector (
            "Enter the filename to load the measurements from",
            LanviVel.Files.MakeMesFileFilter ()
        );

        if (fname != null) {
            InfoLabel.Text = LoadActiveMeasurementsFromFile (fname) ? "Measurements loaded from file" + System.IO.Path.GetFileName (fname) : "Measurements load from file failed";
            SetInfoProgressBar (1.0);
        }
        SetMeasControls ();
    }

    protected void OnSaveMeasActionActivated(object sender, EventArgs e)
    {
        SetInfoProgressBar (0.0);
        InfoLabel.Text = "";
        PIAdapter.Instance.UserActiveOnGUI ();

        string fname = LanviVel.Files.GetSaveFileNameSelector (
            "Enter the filename to save the measurements to",
            LanviVel.Files.MakeMesFileFilter ()
        );

        if (fname != null) {
            InfoLabel.Text = SaveActiveMeasurementsToFile (fname) ? "Measurements written to file " + System.IO.Path.GetFileName (fname) : "Measurements save to file failed";
            SetInfoProgressBar (1.0);
        }
    }

    /// <summary>
    /// A non-null _measurement_writer means logging is on. In this file it is checked by
    /// SetMeasControls, by leaving the measurements page and by the stop handler. An error opening
    /// the file leaves the writer null and shows the message in the info label.
    /// </summary>
    protected void OnStartMeasLogActionActivated(object sender, EventArgs e)
    {
        PIAdapter.Instance.UserActiveOnGUI ();
        if (_measurement_writer == null) {
            SetInfoProgressBar (0.0);
            InfoLabel.Text = "";

            string fname = LanviVel.Files.GetSaveFileNameSelector (
                "Enter the filename to log the measurements to",
                LanviVel.Files.MakeLogFileFilter ()
            );

            if (fname != null) {
                try {
                    _measurement_writer = new StreamWriter (fname);
                } catch (Exception fae) when (fae is IOException || fae is UnauthorizedAccessException) {
                    InfoLabel.Text = "Opening log file failed: " + fae.Message;
                    return;
                }
                _measurement_writer.WriteLine ("Timestamp, Port, Gate drive, Name, Value, Units");
                InfoLabel.Text = "Opened log file " + System.IO.Path.GetFileName (fname);
                SetInfoProgressBar (1.0);
                measlogLabel.Visible = true;
            }
        } else {
            // SetMeasControls disables the start action while a writer exists, so this branch is
            // reached only if that state gets out of step.
            var dialog = new MessageDialog (this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
                "Something has gone wrong, please report this to Caldatro support.");
            dialog.Run ();
            dialog.Destroy ();
        }
        SetMeasControls ();
    }

    /// <summary>
    /// With no log open, this only refreshes the measurement actions.
    /// </summary>
    protected void OnStopMeasLogActionActivated(object sender, EventArgs e)
    {
        if (_measurement_writer != null) {
            _measurement_writer.Close ();
            _measurement_writer.Dispose ();
            _measurement_writer = null;
            measlogLabel.Visible = false;
        }
        SetMeasControls ();
    }

    protected void OnClearMeasActionActivated(object sender, EventArgs e)
    {
        RmAllLiveMeasParams ();
    }

    /// <summary>
    /// Load is always enabled. Save, clear and start need at least one active row, start also needs
    /// no open log, and stop needs an open log. For example, with an empty active list and no log,
    /// only load is enabled.
    /// </summary>
    private void SetMeasControls()
    {
        bool enable = measurementTreeView.Model.IterNChildren () > 0;
        loadmeasAction.Sensitive = true;
        savemeasAction.Sensitive = enable;
        stopMeasLogAction.Sensitive = _measurement_writer != null;
        startMeasLogAction.Sensitive = (_measurement_writer == null) && enable;
        clearmeasAction.Sensitive = enable;
    }

    /// <summary>
    /// The spin value is cast to int, which drops any fraction, for example 12.7 becomes 12. It is
    /// stored on the selected drive as NewAdcHoldTime.
    /// </summary>
    protected void OnAdcHoldSpinValueChanged(object sender, EventArgs e)
    {
        _gd.NewAdcHoldTime = (int)adc_hold_spin.Value;
    }

    protected void OnConfigNTCActionActivated (object sender, EventArgs e)
    {
		PIAdapter.Instance.UserActiveOnGUI ();
        var ntccfg = new NTCConfigDialog (_gd);
        ntccfg.Activate ();
    }

    /// <summary>
    /// Averages the three IGBT readings and the three diode readings on each side, for example 40,
    /// 42 and 44 give 42.0. Dividing by 3.0 keeps the fraction. The averages and the two
    /// thermocouple readings are cached for TJDataCallback, and the raw result is queued to the IR
    /// display.
    /// </summary>
    private void TJIRDataCallback(SCPI.TJBIRTempsRequestResult rr)
    {
        _last_tjiact_upper_degC = (rr.UpperIGBT1DegC + rr.UpperIGBT2DegC + rr.UpperIGBT3DegC) / 3.0;
        _last_tjdact_upper_degC = (rr.UpperDiode1DegC + rr.UpperDiode2DegC + rr.UpperDiode3DegC) / 3.0;
        _last_tjiact_lower_degC = (rr.LowerIGBT1DegC + rr.LowerIGBT2DegC + rr.LowerIGBT3DegC) / 3.0;
        _last_tjdact_lower_degC = (rr.LowerDiode1DegC + rr.LowerDiode2DegC + rr.LowerDiode3DegC) / 3.0;
        _last_ir_therm1_degC = rr.Thermocouple1DegC;
        _last_ir_therm2_degC = rr.Thermocouple2DegC;
        _iv_irdisplay.QueueData (rr);
    }

    /// <summary>
    /// Each stream result becomes a sample that combines the estimated junction temperatures with
    /// the latest cached IR values. The actual temperatures therefore come from the most recent IR
    /// callback, not from this result.
    /// </summary>
    private void TJDataCallback(SCPI.GetNextDataStreamRequestResult rr)
    {
        var samp = new LanviVel.IV.Sample (
            rr.upper_i, rr.upper_i_flags, rr.upper_vce_on,
            rr.lower_i, rr.lower_i_flags, rr.lower_vce_on,
            rr.tjiest_upper_degc, _last_tjiact_upper_degC, rr.tjdest_upper_degc, _last_tjdact_upper_degC,
            rr.tjiest_lower_degc, _last_tjiact_lower_degC, rr.tjdest_lower_degc, _last_tjdact_lower_degC,
            rr.therm0_degc, rr.therm1_degc, rr.therm2_degc,
            _last_ir_therm1_degC, _last_ir_therm2_degC);

        // A second sample built from the lim_ current and Vce values is queued to the scatter plot
        // only when the stream result is not idle.
        if (!rr.idle) {
            var samp_lim = new LanviVel.IV.Sample (
                rr.lim_upper_i, rr.lim_upper_i_flags, rr.lim_upper_vce_on,
                rr.lim_lower_i, rr.lim_lower_i_flags, rr.lim_lower_vce_on,
                rr.tjiest_upper_degc, _last_tjiact_upper_degC, rr.tjdest_upper_degc, _last_tjdact_upper_degC,
                rr.tjiest_lower_degc, _last_tjiact_lower_degC, rr.tjdest_lower_degc, _last_tjdact_lower_degC,
                rr.therm0_degc, rr.therm1_degc, rr.therm2_degc,
                _last_ir_therm1_degC, _last_ir_therm2_degC);

            _iv_scat.QueueDataSample(samp_lim);
        }

        // The scope gets a clone, so it and the long-term display each queue their own sample
        // object.
        var samp_scope = samp.Clone ();
        _iv_scope.QueueData(samp_scope);

        _iv_longterm.QueueData (samp);
    }

	/// <summary>
	/// Mouse events on the drawing area are passed to the scatter plot only while it is not popped
	/// out. Click coordinates are truncated to int.
	/// </summary>
	protected void OnTjDrawGraphButtonPressEvent (object o, ButtonPressEventArgs args)
	{
        if (!_iv_scat.PoppedOut) {
			_iv_scat.MouseClicked ((int)args.Event.X, (int)args.Event.Y);
		}
	}

	protected void OnTjDrawGraphEnterNotifyEvent (object o, EnterNotifyEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			_iv_scat.MousePresent (true);
		}
	}

	protected void OnTjDrawGraphLeaveNotifyEvent (object o, LeaveNotifyEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			_iv_scat.MousePresent (false);
		}
	}
}
