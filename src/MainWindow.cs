/*
 * Handles the main window's menu actions, its pulse-generator controls, its live measurement lists
 * and the periodic redraw of its plot areas. Pressing a device button in OnDeviceButtonToggled
 * selects a gate drive, evaluation board or adapter. For a gate drive it sets _gd and loads that
 * drive's saved state from _gd_infos, keyed by IPv6 address; the drag handlers and measurement
 * code then read _gd. Pulse button sensitivity comes from two shared flags,
 * _pulse_controls_enabled and _pulse_controls_valid, set by EnablePulseControls and
 * SetPulseControlsValid. Two GLib timeouts redraw the plots and tune the frame rate, and they keep
 * running until StopIVScatTimer clears _ivscat_timer_active.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Timers;
using System.Net.Sockets;

using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using Gtk;
using Gdk;
using Cairo;

using PIGUI = InsightConfig;
using Insight;
using LanviVel;

using LanviVel.PWM;
using LanviVel.GUI;

public partial class MainWindow : Gtk.Window
{
		/// <summary>
		/// Returns true only when the dialog is shown and answered Ok. The dialog is skipped only
		/// when "UpgradeOfferDontAsk" reads "yes" and the stored last-offered value is missing,
		/// unparsable, or at least 0.9. For example, "yes" with "0.9" suppresses the dialog, while
		/// "yes" with "0.5" shows it again.
		/// </summary>
		bool OfferUpgrade(string msg)
		{
			bool suppressed = false;

			Insight.Registry.ReadKey ("UpgradeOfferDontAsk", out string dontask_str);
			Insight.Registry.ReadKey ("LastOfferedUpgradeVsn", out string last_offer_str);

			// The offer is suppressed only after the user has
			// ticked "don't ask".
			suppressed = (dontask_str != null) && (dontask_str.Equals ("yes"));

			// A suppressed offer with no stored value stays suppressed. An unparsable value also
			// stays suppressed for this call, but its key is deleted.
			if (suppressed && (last_offer_str != null)) {
				double last_offer;
				// Parsing always uses the en-US culture, whatever the user's locale is.
				if (double.TryParse (last_offer_str, NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out last_offer)) {
					suppressed = last_offer >= 0.9;
				} else {
					Console.WriteLine ("Error in registry key!");
					Insight.Registry.DeleteKey ("LastOfferedUpgradeVsn");
				}
			}


			if (!suppressed) {
				// The dialog is given the "don't ask" key name, which ties it to the check made
				// above.
				PIGUI.ConfirmNoRemindDialog msg_box = new PIGUI.ConfirmNoRemindDialog (msg, "UpgradeOfferDontAsk", "Yes", "No", Gtk.Stock.DialogQuestion);
				ResponseType response = (ResponseType)msg_box.Run ();
				Console.WriteLine ("response was " + response.ToString ());

				// The offered value is stored only when the user ticks "don't ask", so a plain No
				// still lets the offer come back.
				if (msg_box.DontAsk) {
					Insight.Registry.WriteKey ("LastOfferedUpgradeVsn", 0.9.ToString ());
				}

				msg_box.Destroy ();
				return (response == ResponseType.Ok);
			}
			return false;
		}

		/// <summary>
		/// Stops the button-pulsing timer of each device that has one and marks it as seen. Entries
		/// without a timer are left as they are, and a null _gd_infos is allowed.
		/// </summary>
		void StopPulsingGDButtons()
		{
			if (_gd_infos != null) {
				foreach (KeyValuePair<string,GdInfo> kvp in _gd_infos) {
					if (kvp.Value.ToggleTimer != null) {
						kvp.Value.ToggleTimer.Stop ();
						kvp.Value.ToggleTimer = null;
						kvp.Value.NewEventsSeen = false;
						kvp.Value.ToggleDone = true;
					}
				}
			}
		}

		/// <summary>
		/// Stop is enabled only while pulses run. Go needs pulses stopped, the settings valid and
		/// the controls enabled. For example, enable=true, running=false with invalid settings
		/// leaves Go and SSPulseAction disabled.
		/// </summary>
		void EnablePulseControls(bool enable, bool running)
		{
			_pulse_controls_enabled = enable;
			StopPulseAction.Sensitive = running;
			GoPulseAction.Sensitive = !running && _pulse_controls_valid && enable;
			SSPulseAction.Sensitive = GoPulseAction.Sensitive;
		}

		/// <summary>
		/// Stop is always made insensitive here, whatever the running state. Go and SSPulseAction
		/// follow the stored enable flag ANDed with the new validity.
		/// </summary>
		void SetPulseControlsValid(bool valid)
		{
			_pulse_controls_valid = valid;
			StopPulseAction.Sensitive = false;
			GoPulseAction.Sensitive = _pulse_controls_enabled && valid;
			SSPulseAction.Sensitive = _pulse_controls_enabled && valid;
		}

		/// <summary>
		/// Spin ranges are in microseconds and are derived from _period_ms. The value handlers are
		/// detached first so that the range and value set here do not fire them. Example: a 500 ms
		/// period with a 1000 µs longest pulse gives a min range of 0–500000, a max range of
		/// 1–1000000, a max value of 1100 and a step of 11.
		/// </summary>
		void SetPulseView()
		{
			pwm_spin_min.Numeric = false;
			pwm_spin_max.Numeric = false;

			pwm_spin_min.ValueChanged -= OnPwmSpinMinValueChanged;
			pwm_spin_max.ValueChanged -= OnPwmSpinMaxValueChanged;
			pwm_spin_min.SetRange (0.0, _period_ms * 1000.0);
			pwm_spin_max.SetRange (1.0, _period_ms * 1000.0 * 2.0);
			pwm_spin_min.Value = 0.0;
			pwm_spin_max.Value = _pwm_longest_pulse_us * 1.1;
			// Each step is one percent of the span now shown between min and max.
			double stepinc = (pwm_spin_max.Value - pwm_spin_min.Value) / 100.0;
			pwm_spin_max.Adjustment.StepIncrement = stepinc;
			pwm_spin_min.Adjustment.StepIncrement = stepinc;
			pwm_spin_min.ValueChanged += OnPwmSpinMinValueChanged;
			pwm_spin_max.ValueChanged += OnPwmSpinMaxValueChanged;
		}
		
		/// <summary>
		/// Refreshes the live view first. Then, only while a measurement log writer is open, it
		/// appends one comma-separated line for each live resource: timestamp, port, drive name,
		/// resource name, formatted value and units. Resources whose lookup fails or returns null
		/// parameters are skipped.
		/// </summary>
		void UpdateMeasurements(GateDrive gd)
		{
			MeasurementTreeView.Update(measurementTreeView, gd);
			
			if (_measurement_writer != null) {
				CoAPCapParams parms;
				foreach (CoAPResource res in gd.LiveMeasurements) {
					if (gd.GetLiveMeasurement(res, out parms)) {
						if (parms != null) {
							var time = parms.CurrentValue.Timestamp;
							// Milliseconds are zero-padded to three digits, so 7 ms is written as
							// ".007".
							_measurement_writer.WriteLine(time.ToLongDateString() + " " + time.ToLongTimeString() + 
								"." + time.Millisecond.ToString("D3") + ", " + gd.PortNumber + ", " + gd.Name + ", " + res.FriendlyName + ", " + 
								res.FormatValue(parms.CurrentValue.Value, true) + ", " + res.Units());
						}
					}
				}
			}
		}
		

		/// <summary>
		/// The parameter list is cleared, then rebuilt with only the measurements for which
		/// GetLiveMeasurement fails. A resource therefore shows either here or in the live view,
		/// not both.
		/// </summary>
		void PopulateInactiveMeasurementParams(GateDrive gd)
		{
			Gtk.ListStore model = new Gtk.ListStore (typeof(CoAPResource));
			
			ParamListTreeView.Clear(measparamTreeview);
			foreach (CoAPResource res in gd.ResourceDB.Measurements) {
				if (!gd.GetLiveMeasurement(res, out CoAPCapParams parms)) {
					model.AppendValues(res);
				}
			}
			ParamListTreeView.Populate(measparamTreeview, model);
		}

		/// <summary>
		/// Each of the four popped-out plot windows is destroyed and its reference nulled. Its
		/// toggle action is also unticked so that the action state matches the window.
		/// </summary>
		void KillPoppedOutWindows()
		{
			if (_popped_out_lt_window != null) {
				_popped_out_lt_window.Destroy();
				_popped_out_lt_window = null;
				ltPopOutAction.Active = false;
			}

			if (_popped_out_scope_window != null) {
				_popped_out_scope_window.Destroy();
				_popped_out_scope_window = null;
				scopePopOutAction.Active = false;
			}

			if (_popped_out_scat_window != null) {
				_popped_out_scat_window.Destroy();
				_popped_out_scat_window = null;
				scatPopOutAction.Active = false;
			}

			if (_popped_out_irsensor_window != null) {
				_popped_out_irsensor_window.Destroy();
				_popped_out_irsensor_window = null;
				IRPopOutAction.Active = false;
			}

		}

		/// <summary>
		/// Both tree views are drag sources and drop destinations for the same "CoAPResource"
		/// target, with info 1 and the Copy action. The parameter list's source entry is flagged
		/// for other widgets of this application. The measurement view's source entry is flagged
		/// for the same widget and application.
		/// </summary>
		void ConfigDragNDropMeasurements()
		{
			TargetEntry source_te = new TargetEntry ("CoAPResource", Gtk.TargetFlags.App | Gtk.TargetFlags.OtherWidget, 1);
			Gtk.Drag.SourceSet (measparamTreeview, Gdk.ModifierType.Button1Mask,
				new TargetEntry[] { source_te },
				Gdk.DragAction.Copy);
			measparamTreeview.DragDataGet += OnMeasParamDragDataGet;
			measparamTreeview.DragBegin+= OnMeasParamDragBegin;

			TargetEntry dest_te = new TargetEntry ("CoAPResource", 0, 1);
			Gtk.Drag.DestSet (measparamTreeview, DestDefaults.Motion | DestDefaults.Highlight | DestDefaults.Drop, new TargetEntry[] { dest_te }, Gdk.DragAction.Copy);
			measparamTreeview.DragDataReceived += OnMeasParamDragDataReceived;

			source_te = new TargetEntry("CoAPResource", Gtk.TargetFlags.App | Gtk.TargetFlags.Widget, 1);
			Gtk.Drag.SourceSet(measurementTreeView, Gdk.ModifierType.Button1Mask,
				new TargetEntry[] { source_te }, 
				Gdk.DragAction.Copy);
			measurementTreeView.DragDataGet+= OnmeasTreeViewDragDataGet;

			dest_te = new TargetEntry("CoAPResource", 0, 1);
			Gtk.Drag.DestSet(measurementTreeView, DestDefaults.Motion | DestDefaults.Highlight | DestDefaults.Drop, new TargetEntry[] {dest_te}, Gdk.DragAction.Copy);
			measurementTreeView.DragDataReceived+= OnmeasTreeViewDragDataReceived;

			measurementTreeView.DragBegin+= OnmeasTreeViewDragBegin;
		}

		/// <summary>
		/// The Image widget is used only to render the stock Add icon as the drag icon.
		/// </summary>
		void OnMeasParamDragBegin(object sender, Gtk.DragBeginArgs args)
		{
			Gtk.Image img = new Gtk.Image();
			Gtk.Drag.SetIconPixbuf(args.Context, img.RenderIcon(Gtk.Stock.Add, Gtk.IconSize.Dnd, "wibble"), 0, 0);
		}

		/// <summary>
		/// The payload is "name,address": the selected parameter's friendly name plus the address
		/// of the currently selected drive _gd. It is encoded as UTF-8 with 8-bit format.
		/// </summary>
		void OnMeasParamDragDataGet(object sender, Gtk.DragDataGetArgs args)
		{
			TreeView tv_source = sender as TreeView;

			CoAPResource res;
			Gdk.Atom[] targettypes = args.Context.Targets;

			string data;

			if (ParamListTreeView.GetActiveParam(tv_source, out res))
			{
				data = res.FriendlyName + "," + _gd.IPv6Address;
			} else
			{
				// This single field fails the receivers' check for exactly two comma-separated
				// parts.
				data = "error";
			}

			// The payload is offered under the first target the drag context lists.
			args.SelectionData.Set(targettypes[0], 8, System.Text.Encoding.UTF8.GetBytes(data));
		}

		void OnmeasTreeViewDragBegin(object sender, Gtk.DragBeginArgs args)
		{
			Gtk.Image img = new Gtk.Image();
			Gtk.Drag.SetIconPixbuf(args.Context, img.RenderIcon(Gtk.Stock.Index, Gtk.IconSize.Dnd, "wibble"), 0, 0);
		}


		/// <summary>
		/// The payload uses the address of the drive that owns the selected row, so equal names
		/// from different drives can be told apart.
		/// </summary>
		void OnmeasTreeViewDragDataGet(object sender, Gtk.DragDataGetArgs args)
		{
			TreeView tv_source = sender as TreeView;
			
			Console.WriteLine("Measurement TV drag data get!");

			CoAPResource res;
			Gdk.Atom[] targettypes = args.Context.Targets;

			string data;
			GateDrive gd;

			if (MeasurementTreeView.GetActiveParam(tv_source, out res, out gd))
			{
				data = res.FriendlyName + "," + gd.IPv6Address;
			} else
			{
				// Two fields pass the receivers' count check, which leaves the outcome to their
				// name comparisons.
				data = "error,error";
			}

			args.SelectionData.Set(targettypes[0], 8, System.Text.Encoding.UTF8.GetBytes(data));
		}

		/// <summary>
		/// A drop onto the live view first tries to move an existing row, matched by name and
		/// address, to the drop point. If that fails, the drop counts as an add only when the
		/// parameter list's selected row has the dragged name. The address is not compared in that
		/// fallback.
		/// </summary>
		void OnmeasTreeViewDragDataReceived(object sender, Gtk.DragDataReceivedArgs args)
		{
			TreeView dest_tv = sender as TreeView;

			string src;

			src = System.Text.Encoding.UTF8.GetString(args.SelectionData.Data);
			string[] result = src.Split(',');
			if (result.Count() != 2)
			{
				Console.WriteLine("Error with source resource 1: " + src);
				return;
			}

			string src_name = result[0];
			string src_ip = result[1];

			if (!MeasurementTreeView.Move(dest_tv, src_name, src_ip, args.X, args.Y)) {
				if (ParamListTreeView.GetActiveParam(measparamTreeview, out CoAPResource res)) {
					if (res.FriendlyName == src_name) {
						AddMeasParamFromActive(measparamTreeview, args.X, args.Y);
						return;
					}
				}
				
				Console.WriteLine("Error with source resource: 2" + src);
			}
		}

		/// <summary>
		/// A drop onto the parameter list removes a live measurement only when the live view's
		/// selected row has the dragged name. Only the name is checked.
		/// </summary>
		void OnMeasParamDragDataReceived(object sender, Gtk.DragDataReceivedArgs args)
		{
			string src = System.Text.Encoding.UTF8.GetString(args.SelectionData.Data);
			string[] result = src.Split(',');
			if (result.Count() != 2)
			{
				Console.WriteLine("Error with source resource 3: " + src);
				return;
			}

			if (MeasurementTreeView.GetActiveParam(measurementTreeView, out CoAPResource res, out GateDrive gd))
			{
				string src_name = result[0];

				if (res.FriendlyName == src_name) {
					RmLiveMeasParam(res, gd);
				}
			}
		}

		/// <summary>
		/// ConnectBefore makes this run ahead of the tree view's default press handling. A
		/// right-click on a row opens a menu for that row. A click of any button on empty space
		/// clears the selection.
		/// </summary>
		[GLib.ConnectBefore]
		void MeasurementTVButtonHndler(object sender, Gtk.ButtonPressEventArgs e)
		{
			bool result = MeasurementTreeView.GetResourceAtPos(measurementTreeView, (int)e.Event.X, (int)e.Event.Y, out CoAPResource res, out GateDrive gd);

			if (e.Event.Button == 3) {
				if (result) {
					// The Reset and Remove handlers read these fields after the menu closes, so
					// they act on the clicked row rather than on the selection.
					_context_res = res;
					_context_gd = gd;
					System.Console.WriteLine("Found resource " + _context_res.FullPath);
					Menu menu = new Menu();

					MenuItem label = new MenuItem(_context_res.FriendlyName);
					menu.Add(label);

					SeparatorMenuItem sep = new SeparatorMenuItem();
					menu.Add(sep);

					// The name item and the separator have no handlers. Only these two items act,
					// on button press.
					MenuItem item1 = new MenuItem("Reset Min/Max");
					item1.ButtonPressEvent += ResetItemButtonHndler;
					menu.Add(item1);

					MenuItem item = new MenuItem("Remove");
					item.ButtonPressEvent += RemoveItemButtonHndler;
					menu.Add(item);


					menu.ShowAll();
					menu.Popup();
					return;
				}
			}

			if (!result) {
				Console.WriteLine("Clear!");
				measurementTreeView.Selection.UnselectAll();
			}
		}


		/// <summary>
		/// Acts on the resource and drive captured at the last right-click.
		/// </summary>
		[GLib.ConnectBefore]
		void ResetItemButtonHndler(object sender, Gtk.ButtonPressEventArgs e)
		{
			_context_gd.ResetLiveMeasurement(_context_res);
		}

		[GLib.ConnectBefore]
		void RemoveItemButtonHndler(object sender, Gtk.ButtonPressEventArgs e)
		{
			RmLiveMeasParam(_context_res, _context_gd);
		}


		/// <summary>
		/// Builds one four-row model per entry in PIAdapter.Instance.Pulses: offset and duration
		/// for each of two sub-pulses. Each row carries its combo, its Pulse and the Param it
		/// edits. _pwm_combos, _pwm_pulses and _pwm_tvs are indexed by the same pulse number, so
		/// each must have at least Pulses.Count entries.
		/// </summary>
		void BuildPulseGenGUI()
		{
			_pulse_tree_models = new List<TreeModel>();

			int index;
			for (index = 0; index < PIAdapter.Instance.Pulses.Count; index++) {
				ListStore model = new ListStore(typeof(String), typeof(Double), typeof(Double), typeof(Double), typeof(Gtk.ComboBox), typeof(Pulse), typeof(Pulse.Param));
				// The three double columns start at 0.0, 0.0 and 80000000.0 for every row.
				model.AppendValues("Pulse 1 Offset", 0.0, 0.0, 80000000.0, _pwm_combos[index], _pwm_pulses[index], Pulse.Param.Offset1);
				model.AppendValues("Pulse 1 Duration", 0.0, 0.0, 80000000.0, _pwm_combos[index], _pwm_pulses[index], Pulse.Param.OnTime1);
				model.AppendValues("Pulse 2 Offset", 0.0, 0.0, 80000000.0, _pwm_combos[index], _pwm_pulses[index], Pulse.Param.Offset2);
				model.AppendValues("Pulse 2 Duration", 0.0, 0.0, 80000000.0, _pwm_combos[index], _pwm_pulses[index], Pulse.Param.OnTime2);
				_pulse_tree_models.Add(model);
			}

			// The combos are filled and the models attached only after every model exists.
			for (index = 0; index < PIAdapter.Instance.Pulses.Count; index++) {
				LanviVel.PWM.ComboBox.AddDefaultPulseTypes(_pwm_combos[index], index);

				LanviVel.PWM.PulseCfgTreeView.Populate(_pwm_tvs[index], _pulse_tree_models[index]);

				_pwm_combos[index].Sensitive = true;
				_pwm_tvs[index].Sensitive = true;
			}

			// 500 ms is set as the default period before the period spin is updated from it.
			_period_ms = 500.0;
			SetPwmPeriodSpin();

			_pulses_running = false;
			// The settings are invalid until a pulse is set up, so after this pair Go,
			// SSPulseAction and Stop are all insensitive. The load, save, period and clear
			// controls are still enabled.
			SetPulseControlsValid(false);
			EnablePulseControls(true, false);
			LoadPulseAction.Sensitive = true;
			SavePulseAction.Sensitive = true;
			pwm_period_spin.Sensitive = true;
			clearAction.Sensitive = true;
			pwm_period_units_combo.Sensitive = true;
		}


		/// <summary>
		/// These two handlers are passed to CfgTreeView.Populate. While a cell is being edited,
		/// auto-scan is paused and scan results are inhibited, but only when the adapter reports
		/// SCPIVersion at least 0.8 and exactly one SCPIInstances. The end handler reverses this
		/// under the same test.
		/// </summary>
		void TreeViewEditStartHndlr(object o, EditingStartedArgs args)
		{
			Adapter instance = PIAdapter.Instance;

			Console.WriteLine("Editting started");
			if (instance.SCPIVersion >= 0.8 && instance.SCPIInstances == 1)
			{
				_inhibit_scan_result = true;
				instance.AutoScan(false);
			}
		}

		void TreeViewEditEndHndlr(object o, EventArgs args)
		{
			Adapter instance = PIAdapter.Instance;

			Console.WriteLine("Editting ended");
			if (instance.SCPIVersion >= 0.8 && instance.SCPIInstances == 1)
			{
				_inhibit_scan_result = false;
				instance.AutoScan(true);
			}
		}


		/// <summary>
		/// The warning only informs and cannot cancel. The connection setup dialog opens either
		/// way.
		/// </summary>
		protected void OnPreferencesActionActivated(object sender, System.EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI();
			if (AreAnyConfigsChanged())
			{
				MessageDialog info_dialog = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Info, ButtonsType.Ok, "wib");
				info_dialog.Markup = "<b>WARNING!</b> You have made configuration changes that haven't " +
					"been applied to the gate drive yet. If you change the connection type then these changes will be lost.";

				info_dialog.Run();
				info_dialog.Destroy();
			}

			PIGUI.ConnectionSetup cs = new PIGUI.ConnectionSetup();
			cs.Activate();
		}

		/// <summary>
		/// Needs an entry in _gd_infos for the drive's address.
		/// </summary>
		void PulseGD(GateDrive gd)
		{
			DeviceButtonBox.ToggleGDButtonBG(vbuttonbox1, gd, _bbox_images, _gd_infos[gd.IPv6Address]);
		}

		/// <summary>
		/// Each call flips between the red highlighted markup and the plain label. Driven by the
		/// 500 ms timer set up below, this gives a full blink once a second.
		/// </summary>
		void PulseFaultReportLabel()
		{
			if (_fr_toggle) {
				faultrepLabel.LabelProp = "<span background=\"red\" foreground=\"white\">Fault Report</span>";
			} else {
				faultrepLabel.LabelProp = "<span>Fault Report</span>";
			}

			_fr_toggle = !_fr_toggle;
		}

		protected void OnDisconnectActionActivated(object sender, System.EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI();
			if (AreAnyConfigsChanged())
			{
				MessageDialog info_dialog = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Question, ButtonsType.OkCancel,
					"You have made configuration changes that haven't been\napplied to the gate drive yet.\n\nDisconnecting will lose those changes, are you sure?");
				ResponseType response = (ResponseType)info_dialog.Run();
				info_dialog.Destroy();

				// Only Cancel aborts. Any other response, including closing the dialog, goes on to
				// disconnect.
				if (response == ResponseType.Cancel)
				{
					//Don't disconnect!
					return;
				}

			}
			DoDisconnect();

		}

		protected void OnConnectActionActivated(object sender, System.EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI();
			DoConnect();
		}

		protected void OnExitActionActivated(object sender, System.EventArgs e)
		{
			PIAdapter.Instance.UserActiveOnGUI();
			Die();
		}

		String Version()
		{
			return "3.0\t";
		}

		/// <summary>
		/// The build stamp is the first line of the embedded "InsightConfig.DateTime.txt" resource.
		/// If that resource is absent, the stream is null and the StreamReader constructor throws.
		/// </summary>
		String VersionString()
		{
			String time_stamp;
			using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("InsightConfig.DateTime.txt")))
			{
				time_stamp = reader.ReadLine();
			}
			return "Release R6.0_RC2 (Built: " + time_stamp + ")\n" +
				"Running on " + LanviVel.Host.GetPlatformDescr();
		}

		/// <summary>
		/// The about dialog is run modally and destroyed when it closes.
		/// </summary>
		protected void OnAboutActionActivated(object sender, System.EventArgs e)
		{
			AboutDialog b = new AboutDialog();
			{
				PIAdapter.Instance.UserActiveOnGUI();
				b.ProgramName = "Power Insight\nConfigurator";
				b.Version = Version();
				b.Comments = "A configuration tool for Caldatro products.\n" + VersionString();
				b.Copyright = "(c) Caldatro Power Electronics 2020";
				b.Website = "http://www.caldatro.example";
				b.Authors = new string[] { "Jordan Blake" };
				b.Logo = Gtk.Image.LoadFromResource("InsightConfig.caldatrologo.png").Pixbuf;
				b.WidthRequest = 400;
				b.Run();

				b.Destroy();
			}
		}

		protected void OnScanActionActivated(object sender, System.EventArgs e)
		{
			Adapter instance = PIAdapter.Instance;
			instance.UserActiveOnGUI();
			if (AreAnyConfigsChanged())
			{
				MessageDialog info_dialog = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Question, ButtonsType.OkCancel,
					"You have made configuration changes that haven't been\napplied to the gate drive yet.\n\nIf you re-scan devices, these changes will be lost, are you sure?");
				ResponseType response = (ResponseType)info_dialog.Run();
				info_dialog.Destroy();

				if (response == ResponseType.Cancel)
				{
					return;
				}
			}
			// Only when neither auto-scan nor compatibility mode is active are scanning, the
			// device buttons and the notebook disabled during the scan. Nothing here turns them
			// back on.
			if (!instance.AutoScanActive() && !instance.CompatibilityMode)
			{
				scanAction.Sensitive = false;
				vbuttonbox1.Sensitive = false;
				gdConfigNotebook.Sensitive = false;
			}
			PIAdapter.ScanDevicesRequest();
		}

		/// <summary>
		/// Both GLib timeouts return this flag, so clearing it ends each one on its next tick.
		/// </summary>
		bool _ivscat_timer_active = false;

		/// <summary>
		/// Does nothing if already running. Otherwise it starts a 10 ms redraw timeout and a 1 s
		/// frame-count timeout. The stopwatch measures the real gap between redraw ticks.
		/// </summary>
		void StartIVScatTimer()
		{
			if (!_ivscat_timer_active) {
				_ivscat_timer_active = true;
				Console.WriteLine("ivscatenable!");

				_ivscat_tick_sw = new System.Diagnostics.Stopwatch();
				_ivscat_tick_sw.Restart();

				GLib.Timeout.Add(10, IVScatTimer);
				GLib.Timeout.Add(1000, IVScatFrameCount);

			}
		}

		/// <summary>
		/// Only clears the flag. The timeouts stop when they next run and return false.
		/// </summary>
		void StopIVScatTimer()
		{
			_ivscat_timer_active = false;
		}

		/// <summary>
		/// Records the real tick interval, then requests redraws for the four plots. A docked plot
		/// is queued only when its area is drawable. A popped-out plot queues both its area and its
		/// window. The scatter plot differs: when its area is not drawable it draws directly, and
		/// when drawable it also queues the temperature area.
		/// </summary>
		bool IVScatTimer()
		{
			_ivscat_tick_sw.Stop();
			_ivscat_interval_ms = _ivscat_tick_sw.ElapsedMilliseconds;
			_ivscat_tick_sw.Restart();
			if (!_iv_scat.PoppedOut) {
				if (!TjDrawScat.IsDrawable)
				{
					_iv_scat.Draw();
				}
				else
				{
					TjDrawScat.QueueDraw();
					tjDrawScatTemp.QueueDraw();
				}
			} else {
				TjDrawScat.QueueDraw();
				_popped_out_scat_window.QueueDraws ();
			}

			if (!_iv_scope.PoppedOut) {
				if (TjDrawScope.IsDrawable)
				{
					TjDrawScope.QueueDraw();
				}
			} else {
				TjDrawScope.QueueDraw();
				_popped_out_scope_window.QueueDraws();
			}

			if (!_iv_longterm.PoppedOut) {
				if (TjDrawLT.IsDrawable)
				{
					TjDrawLT.QueueDraw();
				}
			} else {
				TjDrawLT.QueueDraw();
				_popped_out_lt_window.QueueDraws();
			}
			if (!_iv_irdisplay.PoppedOut) {
				if (TjDrawIR.IsDrawable)
				{
					TjDrawIR.QueueDraw();
				}
			} else {
				TjDrawIR.QueueDraw();
				_popped_out_irsensor_window.QueueDraws();
			}

			return _ivscat_timer_active;
		}

		/// <summary>
		/// Logs frame timing once a second and asks for a rate of the measured fps divided by 50;
		/// for example 25 fps gives 0.5. A count of zero skips the adjustment.
		/// </summary>
		bool IVScatFrameCount()
		{
			uint currfps = _iv_scat.GetFrameCount(true);
			Console.WriteLine("IVScat: " + currfps + "fps, last draw = " + _iv_scat.GetLastDrawMs() + "ms, last disp = "
							  + _iv_scat.GetLastDispTicks() + "ticks (" + _iv_scat.GetLastDispMs() + "ms), interval = " + _ivscat_interval_ms + "ms");
			if (currfps > 0) {
				var desfps = currfps / 50.0;
				_iv_scat.AdjustFrameRate(desfps);
			}
			return _ivscat_timer_active;
		}

		/// <summary>
		/// Keeps the device buttons behaving like a radio group and switches the notebook view to
		/// the selected device. The branch is chosen by a substring of the button's name, and an
		/// unknown name throws.
		/// </summary>
		protected void OnDeviceButtonToggled(object sender, System.EventArgs e)
		{
			Adapter instance;

			ToggleButton button = sender as ToggleButton;
			PIAdapter.Instance.UserActiveOnGUI();

			if (button == null)
			{
				return;
			}

			// Releasing the active button presses it again, so one button always stays down. Other
			// releases are ignored.
			if (!button.Active)
			{
				if (button == _active_toggle_button)
				{
					button.Active = true;
				}
				return;
			}

			_curr_nbview.SaveCurrentPage();

			if (button.Name.Contains("adapter"))
			{
				PopulateAboutTV_Adapter(PIAdapter.Instance);
				_curr_nbview = PIAdapter.Instance.GatewayMode ? _adapter_gw_nbview : _adapter_nbview;
				_curr_nbview.Show();
				_curr_nbview.Visible = true;
				// Leaving a gate drive stops measurement refresh and clears _gd, so the drag and
				// measurement code no longer use it.
				if (_gd != null)
				{
					PIAdapter.Instance.AutoRefreshMeasurements(false);
					_gd = null;
				}
				StopIVScatTimer();
			}
			else if (button.Name.Contains("evalboard"))
			{
				PopulateAboutTV_EvalBoard(VELMENEX.TJEvalBoard.Instance);
				_curr_nbview = _evalboard_nbview;
				_curr_nbview.Show();
				_curr_nbview.Visible = true;
			}
			else if (button.Name.Contains("gatedrive"))
			{
				instance = PIAdapter.Instance;

				StopIVScatTimer();
				if (_gd != null)
				{
					_gd.SelectedinGUI = false;
				}
				// If the button maps to no known drive, the user is told and the adapter is
				// disconnected.
				if (!DeviceButtonBox.GetGateDriveFromButton(button, instance, out _gd, out int gd_num))
				{
					Console.WriteLine("Error Gate Drive has gone missing!");
					MessageDialog info_dialog = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, "An internal error has occured, \n the Adapter will be disconnected.");
					info_dialog.Run();
					info_dialog.Destroy();
					DoDisconnect();
				}
				else
				{
					if (_gd.Unsupported)
					{
						button.Sensitive = false;
						// This early return leaves _active_toggle_button and the button-box
						// highlight unchanged.
						return;
					}


					_gd.SelectedinGUI = true;
					// Selecting a drive stops its button-pulsing timer.
					Timer toggle_timer = _gd_infos[_gd.IPv6Address].ToggleTimer;
					SetGDUpdateScreenActive(false);

					if (toggle_timer != null)
					{
						toggle_timer.Stop();
						_gd_infos[_gd.IPv6Address].ToggleTimer = null;
					}

					evsumm_clearAction1.Sensitive = _gd.HasEventSummary;
					evsumm_clearNewAction.Sensitive = _gd.HasEventSummary;
					evsumm_exportText.Sensitive = _gd.HasEventSummary;
					evsumm_exportCSV.Sensitive = _gd.HasEventSummary;

					// Drives in the bootloader get no config tree, undo state or event report.
					if (!_gd.InBootloader)
					{
						Gtk.TreeModel model;

						model = _gd_infos[_gd.IPv6Address].CfgModel;
						_curr_changes = _gd_infos[_gd.IPv6Address].Changes;

						CfgTreeView.Populate(treeview1, model, _curr_changes, TreeViewEditStartHndlr, TreeViewEditEndHndlr);
						_revert_button.Sensitive = CfgTreeView.IsTreeModelChanged(model);
						// Apply is enabled when there are changes or the drive has no physical
						// config.
						_apply_button.Sensitive = _revert_button.Sensitive || _gd.HasNoPhysicalConfig;

						// Apply-to-all needs another drive that is not in the bootloader, has a
						// physical config and has the same config name. For example, three such
						// drives with one in the bootloader still count one other and enable it.
						_applytoall_button.Sensitive = PIAdapter.Instance.GateDrives.Where(g => ((!g.InBootloader) && (!g.HasNoPhysicalConfig) && (g.Config.Name() == _gd.Config.Name()) && (_gd != g))
								 ).Count() > 0;
						SetUndoRedoButtons(_curr_changes);
						taskLabel.Visible = false;
						_gd.EventSummaryTextReport(evsumm_tv.Buffer);
					}


					PopulateAboutTV_GD(_gd);
					_curr_nbview = _gd_infos[_gd.IPv6Address].NBView;
					_curr_nbview.Show();
					_curr_nbview.Visible = true;


					// Starts blinking the fault-report label when there are new events off that
					// page and no blink timer is running. It stops the blink when the new events
					// are gone or the page is shown. New events seen while the page is already
					// shown are simply cleared.
					if (_gd.HasEventSummary)
					{
						if (_gd.EventSummary.NewEventOccurred &&
							(gdConfigNotebook.Page != DeviceNotebook.FaultReportPage) &&
							(_fr_toggle_timer == null))
						{

							Timer tmr;

							tmr = new Timer(500.0);
							// System.Timers.Timer raises Elapsed on a worker thread, so the label
							// update is posted to the GTK main loop.
							tmr.Elapsed += (object obj, ElapsedEventArgs eargs) =>
							{
								Gtk.Application.Invoke((object inv_obj, EventArgs inv_args) =>
								{
									PulseFaultReportLabel();
								});
							};
							_fr_toggle_timer = tmr;
							tmr.Start();
						}
						else if (_fr_toggle_timer != null)
						{
							if ((!_gd.EventSummary.NewEventOccurred) ||
							   (gdConfigNotebook.Page == DeviceNotebook.FaultReportPage))
							{
								_fr_toggle_timer.Stop();
								_fr_toggle_timer = null;
								faultrepLabel.LabelProp = "<span>Fault Report</span>";
								_gd.EventSummary.ClearNewEventFlag();
							}
						}
						else if (_gd.EventSummary.NewEventOccurred &&
							(gdConfigNotebook.Page == DeviceNotebook.FaultReportPage))
						{
							_gd.EventSummary.ClearNewEventFlag();
						}
					}

					// Measurement refresh restarts for the new drive before the ADC hold time and
					// the inactive list are restored.
					instance.AutoRefreshMeasurements(true);

					adc_hold_spin.Value = _gd.AdcHoldTime;
					PopulateInactiveMeasurementParams(_gd);
					SetMeasControls();
				}

			}
			else
			{
				Console.WriteLine("Internal error with button name!");
				throw new OperationCanceledException();
			}

			// Remembered so that the release check at the top can press this button again.
			_active_toggle_button = button;
			DeviceButtonBox.SetActiveButton(vbuttonbox1, button, PIAdapter.Instance, _bbox_images);
			SetGDActionsSensitive();
		}

		/// <summary>
		/// Disables connect and preferences and shows the progress display. Then it connects
		/// through the adapter when a connection is configured, or through the evaluation board
		/// otherwise. This only starts the connection; nothing here turns the actions back on.
		/// </summary>
		void DoConnect()
		{
			connectAction.Sensitive = false;
			preferencesAction.Sensitive = false;
			SetInfoProgressBar(0.0);
			InfoLabel.Text = "Connecting..";
			spinnerImage.Visible = true;
			taskLabel.LabelProp = "<span size=\"xx-large\" font_weight=\"bold\">Opening Connection..</span>";
			taskLabel.Visible = true;

			if (Insight.PIAdapter.GetConnection() != null)
			{
				Insight.PIAdapter.Connect();
			}
			else
			{
				VELMENEX.TJEvalBoard.Instance.Connect();
			}
		}

		/// <summary>
		/// Uses the same adapter-or-board choice as DoConnect.
		/// </summary>
		void DoDisconnect()
		{
			disconnectAction.Sensitive = false;
			preferencesAction.Sensitive = false;
			SetInfoProgressBar(0.0);
			InfoLabel.Text = "Disconnecting..";

			if (Insight.PIAdapter.GetConnection() != null)
			{
				Insight.PIAdapter.Disconnect();
			}
			else
			{
				VELMENEX.TJEvalBoard.Instance.Disconnect();
			}
		}

		/// <summary>
		/// Each of these wrappers binds one progress bar widget to SetProgressBar and passes the
		/// fraction on unchanged.
		/// </summary>
		void SetInfoProgressBar(double fraction)
		{
			SetProgressBar(progressbar1, fraction);
		}

		void SetUpdateProgressBar(double fraction)
		{
			SetProgressBar(fuProgBar, fraction);
		}

		void SetUpdateOverallProgressBar(double fraction)
		{
			SetProgressBar(fuProgOverall, fraction);
		}

		void SetGDUpdateProgressBar(double fraction)
		{
			SetProgressBar(gdfuProgBar, fraction);
		}

		void SetModelCalProgressBar(double fraction)
		{
			SetProgressBar(calProgress, fraction);
		}
}
