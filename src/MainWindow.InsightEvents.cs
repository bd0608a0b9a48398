/*
 * Runs the program's main window: Main starts GTK, and the constructor builds the widgets, plot
 * objects and pulse tables, then registers OnInsightEvent so every event from the worker threads
 * reaches HandleEvent on the GTK thread. HandleEvent is one switch over the event value that moves
 * progress bars, shows messages, rebuilds device buttons and configuration trees and keeps pulse
 * state current. The selected drive in _gd and its GdInfo in _gd_infos, keyed by IPv6 address, tie
 * most handlers together; ClearDevices resets them when the link goes. Configuration writes keep
 * the window insensitive until CfgWrite_OK or CfgWrite_FAILED clears both write flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;
using Gtk;
using Insight;
using LanviVel;
using LanviVel.GUI;
using LanviVel.IV;
using LanviVel.PWM;
using InsightConfig;

public partial class MainWindow : Gtk.Window
{
	/// <summary>
	/// When set, Scan_OK restores its active look after the buttons are rebuilt.
	/// </summary>
	private ToggleButton _active_toggle_button;
	private ListStore _adapter_about_ls;
	private ListStore _gd_about_ls;
	private ListStore _evalboard_stats_ls;
	private ListStore _model_stats_ls;
	private NotebookView _adapter_nbview;
	private NotebookView _adapter_gw_nbview;
	private NotebookView _evalboard_nbview;
	private NotebookView _curr_nbview;
	private Button _apply_button;
	private Button _applytoall_button;
	private Button _revert_button;
	private ButtonBoxImages _bbox_images;
	private bool _caldatro_user;
	/// <summary>
	/// Set while a configuration write, or its undo or redo, is pending; both flags clear only on
	/// CfgWrite_OK or CfgWrite_FAILED.
	/// </summary>
	private bool _doing_config_write;
	private bool _reverting_config_write;
	/// <summary>
	/// While true, Scan_OK leaves the buttons and trees as they are.
	/// </summary>
	private bool _inhibit_scan_result;
	private bool _fr_toggle;
	private bool _pulse_controls_enabled;
	private bool _pulse_controls_valid;
	private bool _pulses_running;
	private bool _pwm_using_custom_view;
	private GateDrive _gd;
	private GateDrive _context_gd;
	private CoAPResource _context_res;
	private Changes _curr_changes;
	private string _default_update_tempdir;
	/// <summary>
	/// Non-null only while the Fault Report tab flashes for the selected drive; every stop also
	/// nulls it, because queued ticks compare against it.
	/// </summary>
	private System.Timers.Timer _fr_toggle_timer;
	/// <summary>
	/// Per-drive view state keyed by IPv6 address; emptied by ClearDevices.
	/// </summary>
	private Dictionary<string, GdInfo> _gd_infos;
	private List<int> _gd_nb_pages;
	private List<int> _gd_bld_nb_pages;
	private IRSensorOptions _ir_sensor_options;
	private IRSensorDisplay _iv_irdisplay;
	private LongtermData _iv_longterm;
	private Scatter _iv_scat;
	private Scope _iv_scope;
	private TempScale _iv_temp_scale;
	private double _iv_scope_i_trig_level;
	private double _iv_scope_vce_trig_level;
	private double _last_ir_therm1_degC;
	private double _last_ir_therm2_degC;
	private double _last_tjdact_lower_degC;
	private double _last_tjdact_upper_degC;
	private double _last_tjiact_lower_degC;
	private double _last_tjiact_upper_degC;
	private double _period_ms;
	/// <summary>
	/// Latest finish time over all pulses, in microseconds, recomputed on each pulse change.
	/// </summary>
	private double _pwm_longest_pulse_us;
	private double _scat_i_range;
	private int _last_nb_page;
	/// <summary>
	/// Percent range of the overall update bar that the current adapter file covers; reset to 0 and
	/// 100 at each update start.
	/// </summary>
	private int _update_start;
	private int _update_end;
	/// <summary>
	/// Indexed by PWM channel: the channels whose start offset follows that channel's first pulse.
	/// </summary>
	private List<int>[] _master_slaves;
	/// <summary>
	/// Channels that have slaves; PulsesChanged walks only these.
	/// </summary>
	private List<int> _pulse_masters;
	private System.IO.StreamWriter _measurement_writer;
	private PopOutIRSensorWindow _popped_out_irsensor_window;
	private PopOutTjLTWindow _popped_out_lt_window;
	private PopOutTjScatWindow _popped_out_scat_window;
	private PopOutTjScopeWindow _popped_out_scope_window;
	private List<TreeModel> _pulse_tree_models;
	private Gtk.ComboBox[] _pwm_combos;
	private DrawingArea[] _pwm_das;
	private List<Pulse> _pwm_pulses;
	private TreeView[] _pwm_tvs;
	private ScatOptions _scat_options;
	private ScatPersistValues _scat_persist;
	private TjBoardSetup _tj_board_setup_dialog;
	private VceCompWindow _vce_comp_window;
	private VisualisationOptions _vis_options;
	private long _ivscat_interval_ms;
	private System.Diagnostics.Stopwatch _ivscat_tick_sw;

	public static void Main(string[] args)
	{
		// GTK must be initialised before any widget exists; Run blocks until Application.Quit,
		// which Die calls.
		Gtk.Application.Init();
		MainWindow win = new MainWindow();
		win.Show();
		Gtk.Application.Run();
	}

	public MainWindow() : base(Gtk.WindowType.Toplevel)
	{
		// Must come first: the steps below use widgets such as gdConfigNotebook, the PWM combos
		// and the tree views.
		Build();
		ConnectionSetup.UseSavedConnection();

		_gd_infos = new Dictionary<string, GdInfo>();
		// Each stock icon is rendered twice, in colour then greyed, one pair per icon.
		_bbox_images = new ButtonBoxImages(StockImage("gtk-network", true), StockImage("gtk-network", false),
			StockImage("gtk-harddisk", true), StockImage("gtk-harddisk", false),
			StockImage("gtk-execute", true), StockImage("gtk-execute", false),
			StockImage("gtk-dialog-warning", true), StockImage("gtk-dialog-warning", false));
		BuildApplyButtons();
		// They act on the selected drive: none is selected yet.
		_apply_button.Sensitive = _applytoall_button.Sensitive = _revert_button.Sensitive = false;
		SetGDActionsSensitive();

		_gd_nb_pages = DeviceNotebook.GateDrivePages;
		_gd_bld_nb_pages = DeviceNotebook.BootloaderPages;
		// Each NotebookView starts on the first page of its own page list; _curr_nbview decides
		// which set is shown.
		_adapter_nbview = new NotebookView(gdConfigNotebook, DeviceNotebook.AdapterPages, DeviceNotebook.AdapterPages[0]);
		_adapter_gw_nbview = new NotebookView(gdConfigNotebook, DeviceNotebook.AdapterGatewayPages, DeviceNotebook.AdapterGatewayPages[0]);
		_evalboard_nbview = new NotebookView(gdConfigNotebook, DeviceNotebook.EvalBoardPages, DeviceNotebook.EvalBoardPages[0]);
		_curr_nbview = _adapter_nbview;

		_pwm_combos = new Gtk.ComboBox[] { pwm_ch0_combo, pwm_ch1_combo, pwm_ch2_combo, pwm_ch3_combo };
		_pwm_tvs = new TreeView[] { pwm_ch0_tv, pwm_ch1_tv, pwm_ch2_tv, pwm_ch3_tv };
		_pwm_das = new DrawingArea[] { pwm_ch0_da, pwm_ch1_da, pwm_ch2_da, pwm_ch3_da };
		_pulse_masters = new List<int>();
		// One slave list per channel, so _master_slaves[master] exists for every combo index.
		_master_slaves = new List<int>[_pwm_combos.Length];
		for (int i = 0; i < _master_slaves.Length; i++) {
			_master_slaves[i] = new List<int>();
		}
		_pwm_pulses = new List<Pulse>();
		foreach (Gtk.ComboBox combo in _pwm_combos) {
			combo.Changed += PWMComboChanged;
		}
		pwm_period_units_combo.Active = 1;
		pwm_ch0_tv.Selection.Changed += pwm_ch0_tvSelectionChanged;
		pwm_ch1_tv.Selection.Changed += pwm_ch1_tvSelectionChanged;
		pwm_ch2_tv.Selection.Changed += pwm_ch2_tvSelectionChanged;
		pwm_ch3_tv.Selection.Changed += pwm_ch3_tvSelectionChanged;
		treeview1.Selection.Changed += TreeView1SelectionChanged;

		// Each live-measurement row holds a CoAPResource, its CoAPCapParams and its GateDrive, in
		// that column order.
		measurementTreeView.Model = new ListStore(typeof(CoAPResource), typeof(CoAPCapParams), typeof(GateDrive));
		measparamTreeview.Model = new ListStore(typeof(CoAPResource));
		ConfigDragNDropMeasurements();
		measurementTreeView.ButtonPressEvent += MeasurementTVButtonHndler;

		// Tags are added to the event summary's table once, here: red for new events and italic
		// text, looked up by these names.
		TextTag tag = new TextTag("new_event");
		tag.Foreground = "red";
		evsumm_tv.Buffer.TagTable.Add(tag);
		tag = new TextTag("italics");
		tag.Style = Pango.Style.Italic;
		evsumm_tv.Buffer.TagTable.Add(tag);

		_scat_options = new ScatOptions(ScatPersist.Persist_Low,
			new ScatterOptions(new LanviVel.IV.Range(-1000, 1000), new LanviVel.IV.Range(-3, 3), new LanviVel.IV.Range(20, 80)));
		_scat_persist = new ScatPersistValues(_scat_options.Persist);
		_iv_scat = new Scatter(TjDrawScat, 1.0, _scat_options.PlotOptions, ColourSchemes.ColourScheme.Jet,
			_scat_persist.LtAlpha, _scat_persist.LtAlphaInterval, _scat_persist.StAlpha, _scat_persist.StAlphaInterval);
		// The temperature scale uses the same RangeTRef as the scatter's plot options.
		_iv_temp_scale = new TempScale(tjDrawScatTemp, _scat_options.PlotOptions.RangeTRef, ColourSchemes.ColourScheme.Jet, 20);
		ScopeOptions scope_options = new ScopeOptions();
		_iv_scope = new Scope(TjDrawScope, scope_options);
		_iv_longterm = new LongtermData(TjDrawLT, new LongTermOptions());
		_ir_sensor_options = new IRSensorOptions();
		_iv_irdisplay = new IRSensorDisplay(TjDrawIR, _ir_sensor_options);
		// Built from the option objects already handed to the scope, IR display, long-term plot
		// and scatter.
		_vis_options = new VisualisationOptions(scope_options, _ir_sensor_options, _iv_longterm.Options, _scat_options);
		SetIVScopeControls(scope_options);
		InitGUILongTerm();
		// The long-term plot and IR display start running before any device is connected.
		_iv_longterm.Start();
		_iv_irdisplay.Start();
		// The scatter starts in its overview, which has no temperature scale, and the scope has no
		// trace to save until one is captured.
		tjDrawScatTemp.Visible = false;
		ivScopeSaveToPNG.Sensitive = false;

		compatibilityModeAction.Toggled += OnCompatibilityModeActionToggled;
		gatewayModeAction.Toggled += OnGatewayModeActionToggled;
		// Nothing is connected yet; Connect_OK turns Disconnect on.
		disconnectAction.Sensitive = false;
		SetMeasControls();
		// Registered last, so OnInsightEvent is never called before the fields and widgets its
		// handlers touch are set up.
		Insight.Event.RegisterHandler(OnInsightEvent);
	}

	private static Image StockImage(string stock_id, bool active)
	{
		// Rendered through a throwaway Invisible widget at dialog size; for the inactive state the
		// pixbuf is copied and the copy desaturated to grey, since saturation 0 with no pixelation
		// writes a grey image into the copy.
		Gdk.Pixbuf pb = new Gtk.Invisible().RenderIcon(stock_id, IconSize.Dialog, null);
		if (!active) {
			Gdk.Pixbuf grey = pb.Copy();
			pb.SaturateAndPixelate(grey, 0.0f, false);
			pb = grey;
		}
		return new Image(pb);
	}

	/// <summary>
	/// Shows the long-term plot's options in its controls.
	/// </summary>
	void InitGUILongTerm()
	{
		LongTermOptions o = _iv_longterm.Options;
		ltUpperICheck.Active = o.Upper.DrawI;
		ltUpperTjiEstCheck.Active = o.Upper.DrawTjiEst;
		ltUpperTjiActCheck.Active = o.Upper.DrawTjiAct;
		ltUpperTjdEstCheck.Active = o.Upper.DrawTjdEst;
		ltUpperTjdActCheck.Active = o.Upper.DrawTjdAct;
		ltLowerICheck.Active = o.Lower.DrawI;
		ltLowerTjiEstCheck.Active = o.Lower.DrawTjiEst;
		ltLowerTjiActCheck.Active = o.Lower.DrawTjiAct;
		ltLowerTjdEstCheck.Active = o.Lower.DrawTjdEst;
		ltLowerTjdActCheck.Active = o.Lower.DrawTjdAct;
		ltNTC1Check.Active = o.DrawTref1;
		ltNTC2Check.Active = o.DrawTref2;
		ltNTC3Check.Active = o.DrawTref3;
		ltIRTherm1Check.Active = o.DrawIRTherm1;
		ltIRTherm2Check.Active = o.DrawIRTherm2;
		ltShowLegendCheck.Active = o.DrawLegend;
		// The scale is in minutes: an XMs of 600000 shows 10.
		ltRangeScale.Value = o.XMs / 60000.0;
		// Any mode other than RMS shows as Peak.
		if (o.IMode == IModeValues.RMS) {
			ltIRadioRMS.Active = true;
		} else {
			ltIRadioPeak.Active = true;
		}
		ivLTTMinSpin.Value = o.TRange.Min;
		ivLTTMaxSpin.Value = o.TRange.Max;
	}

	/// <summary>
	/// While a gate drive's firmware is updated its progress shows and no other device can be picked.
	/// </summary>
	void SetGDUpdateScreenActive(bool active)
	{
		gdfuProgBar.Visible = active;
		vbuttonbox1.Sensitive = !active;
	}

	protected void OnCompatibilityModeActionToggled(object sender, EventArgs e)
	{
		PIAdapter.Instance.EnableCompatiblityMode(compatibilityModeAction.Active);
		ShowAdapterView();
	}

	protected void OnGatewayModeActionToggled(object sender, EventArgs e)
	{
		PIAdapter.Instance.EnableGatewayMode(gatewayModeAction.Active);
		ShowAdapterView();
	}

	/// <summary>
	/// While the adapter is selected its pages and About rows follow its modes.
	/// </summary>
	void ShowAdapterView()
	{
		// Acts only while one of the two adapter page sets is showing; the current page is saved
		// before the view is swapped to the set for the present gateway mode.
		if (PIAdapter.IsConnected() && (_curr_nbview == _adapter_nbview || _curr_nbview == _adapter_gw_nbview)) {
			_curr_nbview.SaveCurrentPage();
			_curr_nbview = PIAdapter.Instance.GatewayMode ? _adapter_gw_nbview : _adapter_nbview;
			_curr_nbview.Show();
			PopulateAboutTV_Adapter(PIAdapter.Instance);
		}
	}

	protected void OnDeleteEvent(object sender, DeleteEventArgs a)
	{
		Die();
		// RetVal true stops GTK from destroying the window itself; Die ends the program through
		// Application.Quit instead.
		a.RetVal = true;
	}

	void Die()
	{
		// Timers and pulsing stop and the measurement file is closed before the links are dropped
		// and the main loop quits.
		StopIVScatTimer();
		if (_fr_toggle_timer != null) {
			_fr_toggle_timer.Stop();
		}
		StopPulsingGDButtons();
		KillPoppedOutWindows();
		if (_measurement_writer != null) {
			_measurement_writer.Close();
			_measurement_writer = null;
		}
		PIAdapter.Disconnect();
		VELMENEX.TJEvalBoard.Instance.Disconnect();
		Gtk.Application.Quit();
	}

	/// <summary>
	/// Events come from the workers' threads, so each is handed on to the GTK thread.
	/// </summary>
	void OnInsightEvent(Insight.Event.Values ev, string info)
	{
		// Because the call is queued with Invoke, HandleEvent never runs on a worker thread, and
		// may run after the worker has moved on.
		Gtk.Application.Invoke(delegate { HandleEvent(ev, info); });
	}

	/// <summary>
	/// "pct,text" as the workers send it: the bar shows pct, the label the text.
	/// </summary>
	void ShowProgress(string info, Action<double> bar)
	{
		// info may be null, and the split keeps any later commas in the text. Example:
		// "42.5,Writing block 3" sets the bar to 0.425 and the label to "Writing block 3"; text
		// with no leading number goes to the label whole and leaves the bar as it was.
		string[] parts = (info ?? "").Split(new char[] { ',' }, 2);
		if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double pct)) {
			bar(pct / 100.0);
			InfoLabel.Text = parts[1].Trim();
		} else {
			InfoLabel.Text = info;
		}
	}

	void ShowMessage(MessageType type, string text)
	{
		// The "{0}" format passes the text as an argument, so braces in it are not read as format
		// markup; Run blocks until OK is pressed.
		MessageDialog md = new MessageDialog(this, DialogFlags.DestroyWithParent, type, ButtonsType.Ok, "{0}", text);
		md.Run();
		md.Destroy();
	}

	void ClearDevices()
	{
		StopIVScatTimer();
		StopPulsingGDButtons();
		// The flash and the undo history belong to the drive dropped here.
		if (_fr_toggle_timer != null) {
			_fr_toggle_timer.Stop();
			_fr_toggle_timer = null;
			faultrepLabel.LabelProp = "<span>Fault Report</span>";
		}
		DefaultUndoRedoButtons();
		DeviceButtonBox.RemoveAllButtons(vbuttonbox1);
		// With _gd null, SetGDActionsSensitive turns off the file and Gate Drive actions.
		_gd = null;
		SetGDActionsSensitive();
		_gd_infos.Clear();
		// The live rows belong to the drives just dropped: a new connection finds new drives.
		((ListStore)measurementTreeView.Model).Clear();
		gdConfigNotebook.Visible = false;
		taskLabel.Visible = false;
		spinnerImage.Visible = false;
		// Back to the unconnected state: only Connect and Preferences are offered.
		connectAction.Sensitive = true;
		disconnectAction.Sensitive = false;
		scanAction.Sensitive = false;
		preferencesAction.Sensitive = true;
	}

	/// <summary>
	/// The configuration files and the Gate Drive menu act on the selected drive.
	/// </summary>
	void SetGDActionsSensitive()
	{
		// Opening and saving need a selected drive outside its bootloader; the Gate Drive menu
		// needs only a selection.
		cfgopenAction.Sensitive = _gd != null && !_gd.InBootloader;
		cfgsaveAction.Sensitive = cfgopenAction.Sensitive;
		GateDriveAction.Sensitive = _gd != null;
	}

	/// <summary>
	/// While the selected drive's tree differs from the drive, its button is red and Apply and Revert are offered.
	/// </summary>
	void ShowCfgChanges()
	{
		// Bootloader drives have no tree here, so their buttons and the Apply and Revert buttons
		// are left as they are.
		if (_gd == null || _gd.InBootloader) {
			return;
		}
		bool changed = CfgTreeView.IsChanged(treeview1);
		if (changed) {
			DeviceButtonBox.SetGDButtonChanged(vbuttonbox1, _gd);
		} else {
			DeviceButtonBox.SetGDButtonUnchanged(vbuttonbox1, _gd);
		}
		_revert_button.Sensitive = changed;
		// Revert needs edits; Apply is also offered for a drive with HasNoPhysicalConfig even when
		// nothing was edited.
		_apply_button.Sensitive = changed || _gd.HasNoPhysicalConfig;
	}

	/// <summary>
	/// A scan gives every drive a new tree model, and a drive read anew (after a UFM import or a
	/// firmware update) is a new object with nothing to undo: the selected drive's view follows.
	/// </summary>
	void ReselectGD(Adapter adapter)
	{
		if (_gd == null) {
			return;
		}
		// The selected object is no longer in the adapter's list: its button, if one is still
		// present for it, is toggled again to rebuild the view; with no button, the first button
		// is activated instead.
		if (!adapter.GateDrives.Contains(_gd)) {
			ToggleButton button = DeviceButtonBox.GetButtonFromGateDrive(vbuttonbox1, _gd);
			if (button == null) {
				DeviceButtonBox.GetFirstButton(vbuttonbox1).Active = true;
				return;
			}
			// The undo history refers to the old object, so it is emptied before the view is
			// rebuilt.
			if (_gd_infos[_gd.IPv6Address].Changes != null) {
				_gd_infos[_gd.IPv6Address].Changes.Clear();
			}
			OnDeviceButtonToggled(button, EventArgs.Empty);
		} else if (!_gd.InBootloader && !_gd.Unsupported) {
			// Same object: only the tree is repopulated from its info's model, keeping
			// _curr_changes.
			CfgTreeView.Populate(treeview1, _gd_infos[_gd.IPv6Address].CfgModel, _curr_changes, TreeViewEditStartHndlr, TreeViewEditEndHndlr);
		}
	}

	/// <summary>
	/// The selected drive's report is redrawn and its new faults flash the Fault Report tab until
	/// that page is seen; any other drive with new faults flashes its button until it is selected.
	/// </summary>
	void ShowEventSummaries(Adapter adapter)
	{
		foreach (GateDrive g in adapter.GateDrives) {
			// Drives with no summary or no info entry are skipped.
			if (!g.HasEventSummary || !_gd_infos.ContainsKey(g.IPv6Address)) {
				continue;
			}
			GdInfo inf = _gd_infos[g.IPv6Address];
			if (g == _gd) {
				g.EventSummaryTextReport(evsumm_tv.Buffer);
				// seen is true while the Fault Report page is the current one.
				bool seen = gdConfigNotebook.Page == DeviceNotebook.FaultReportPage;
				// Only one flash timer exists for the selected drive: its 500 ms ticks, two a
				// second, run PulseFaultReportLabel on the GTK thread.
				if (g.EventSummary.NewEventOccurred && !seen && _fr_toggle_timer == null) {
					System.Timers.Timer t = new System.Timers.Timer(500.0);
					// A tick still queued when the timer is stopped is dropped.
					t.Elapsed += delegate { Gtk.Application.Invoke(delegate { if (_fr_toggle_timer == t) PulseFaultReportLabel(); }); };
					_fr_toggle_timer = t;
					t.Start();
				} else if (_fr_toggle_timer != null && (!g.EventSummary.NewEventOccurred || seen)) {
					_fr_toggle_timer.Stop();
					_fr_toggle_timer = null;
					faultrepLabel.LabelProp = "<span>Fault Report</span>";
					g.EventSummary.ClearNewEventFlag();
				} else if (seen) {
					g.EventSummary.ClearNewEventFlag();
				}
			} else if (g.EventSummary.NewEventOccurred && inf.ToggleTimer == null) {
				System.Timers.Timer t = new System.Timers.Timer(500.0);
				// The identity check drops ticks queued after inf.ToggleTimer was replaced or
				// cleared.
				t.Elapsed += delegate { Gtk.Application.Invoke(delegate { if (inf.ToggleTimer == t) PulseGD(g); }); };
				inf.ToggleTimer = t;
				t.Start();
			}
		}
	}

	/// <summary>
	/// After any pulse edit: slaves start where their master's first pulse ends, Go needs a valid
	/// pulse, the set is sent to the adapter and the diagrams are redrawn.
	/// </summary>
	void PulsesChanged()
	{
		// Example: with channel 0 a master of channel 2 and its first pulse ending at 12.5 us,
		// channel 2's start offset becomes 12.5 us. Masters are applied in list order, so a
		// channel listed under two masters takes the last one's value.
		foreach (int master in _pulse_masters) {
			foreach (int slave in _master_slaves[master]) {
				_pwm_pulses[slave].Set(Pulse.Param.StartOffset, _pwm_pulses[master].pulse1_finish_time_us);
			}
		}
		// Starts at 0, so with no pulses the longest pulse stays 0.
		_pwm_longest_pulse_us = 0;
		foreach (Pulse p in _pwm_pulses) {
			_pwm_longest_pulse_us = Math.Max(_pwm_longest_pulse_us, p.finish_time_us);
		}
		// Go is allowed when at least one channel's pulse is valid, not all of them.
		SetPulseControlsValid(_pwm_pulses.Exists(p => p.Valid()));
		PIAdapter.Instance.ConfigurePulsesRequest();
		// A view the user chose is kept; otherwise SetPulseView sets it afresh after each change.
		if (!_pwm_using_custom_view) {
			SetPulseView();
		}
		foreach (DrawingArea da in _pwm_das) {
			da.QueueDraw();
		}
	}

	/// <summary>
	/// Runs on the GTK thread for every event; events that only report progress share the first
	/// case.
	/// </summary>
	void HandleEvent(Insight.Event.Values ev, string info)
	{
		Adapter adapter = PIAdapter.Instance;
		VELMENEX.EvalBoard board = VELMENEX.TJEvalBoard.Instance;
		switch (ev) {
		case Insight.Event.Values.Connect_INFO:
		case Insight.Event.Values.AdapterConfig_INFO:
		case Insight.Event.Values.Scan_INFO:
		case Insight.Event.Values.CfgWrite_INFO:
		case Insight.Event.Values.FNWrite_INFO:
		case Insight.Event.Values.NTCLUTWrite_INFO:
		case Insight.Event.Values.EventReset_INFO:
		case Insight.Event.Values.SyncADCHold_INFO:
		case Insight.Event.Values.PulseCfg_INFO:
		case Insight.Event.Values.DeviceInfo_INFO:
		case Insight.Event.Values.GDUFMDump_INFO:
		case Insight.Event.Values.GDUFMWriteDump_INFO:
			// These events only move the status bar and label, in the "pct,text" form.
			ShowProgress(info, SetInfoProgressBar);
			break;
		case Insight.Event.Values.Connect_OK:
			disconnectAction.Sensitive = true;
			break;
		case Insight.Event.Values.Connect_FAIL:
			// A failed connect leaves nothing connected, so the devices are cleared before the
			// error is shown.
			ClearDevices();
			ShowMessage(MessageType.Error, "Unable to connect: " + info);
			break;
		case Insight.Event.Values.Disconnect_OK:
		case Insight.Event.Values.Disconnect_FAIL:
			ClearDevices();
			InfoLabel.Text = (ev == Insight.Event.Values.Disconnect_OK) ? "Disconnected" : info;
			break;
		case Insight.Event.Values.AdapterComms_RESET:
		case Insight.Event.Values.EvalBoardComms_RESET:
			// The worker waits for a new Connect, which opens only a closed link.
			DoDisconnect();
			ClearDevices();
			InfoLabel.Text = "The connection was lost";
			ShowMessage(MessageType.Warning, "The connection was lost: " + info);
			break;
		// The adapter's button, pulses and network info come first; then the first button is
		// selected and a scan is asked for.
		case Insight.Event.Values.AdapterConfig_OK:
			spinnerImage.Visible = false;
			taskLabel.Visible = false;
			SetInfoProgressBar(1.0);
			DeviceButtonBox.AddAdapterButton(vbuttonbox1, adapter, _bbox_images, OnDeviceButtonToggled);
			// A new list of the adapter's Pulse objects: adding or removing entries leaves
			// adapter.Pulses as it is.
			_pwm_pulses = new List<Pulse>(adapter.Pulses);
			BuildPulseGenGUI();
			PopulateNetInfo();
			compatibilityModeAction.Active = adapter.CompatibilityMode;
			gatewayModeAction.Active = adapter.GatewayMode;
			DeviceButtonBox.GetFirstButton(vbuttonbox1).Active = true;
			// Auto-scan is on only with SCPI version 0.8 or later and exactly one SCPI instance:
			// version 0.7, or two instances, leave it off. The Scan action shows in horizontal
			// toolbars only while auto-scan is off.
			adapter.AutoScan(adapter.SCPIVersion >= 0.8 && adapter.SCPIInstances == 1);
			scanAction.VisibleHorizontal = !adapter.AutoScanActive();
			// One scan is requested either way.
			PIAdapter.ScanDevicesRequest();
			break;
		case Insight.Event.Values.Scan_OK:
			scanAction.Sensitive = true;
			vbuttonbox1.Sensitive = true;
			gdConfigNotebook.Sensitive = true;
			// Rebuilding the trees from the drives would drop unapplied edits: an auto-scan's result waits.
			if (!_inhibit_scan_result && !(adapter.AutoScanActive() && AreAnyConfigsChanged())) {
				// Structures are rebuilt, stale buttons removed and new ones added before
				// ReselectGD, which looks up the selected drive's button.
				BuildStructures(adapter);
				DeviceButtonBox.RemoveStaleGDButtons(vbuttonbox1, adapter);
				DeviceButtonBox.AddGDButtons(vbuttonbox1, adapter, _gd_infos, _gd, _bbox_images, OnDeviceButtonToggled);
				ReselectGD(adapter);
				if (_active_toggle_button != null) {
					DeviceButtonBox.SetActiveButton(vbuttonbox1, _active_toggle_button, adapter, _bbox_images);
				}
				SetInfoProgressBar(1.0);
				InfoLabel.Text = "Scan complete: " + adapter.GateDrives.Count + " gate drive(s)";
			}
			break;
		// The list and notebook are usable again as after a success, but the buttons and trees
		// keep what the last good scan built.
		case Insight.Event.Values.Scan_FAIL:
			scanAction.Sensitive = true;
			vbuttonbox1.Sensitive = true;
			gdConfigNotebook.Sensitive = true;
			InfoLabel.Text = "Scan failed: " + info;
			break;
		case Insight.Event.Values.Scan_NOCFG:
			InfoLabel.Text = "Gate drive without a configuration: " + info;
			break;
		case Insight.Event.Values.Scan_CorruptUFM:
			InfoLabel.Text = "Gate drive with a corrupt file system: " + info;
			break;
		case Insight.Event.Values.Scan_BLD:
			InfoLabel.Text = "Gate drive in its bootloader: " + info;
			break;
		case Insight.Event.Values.Scan_UNSUPPORTED:
			InfoLabel.Text = "Unsupported gate drive: " + info;
			break;
		case Insight.Event.Values.AdapterInfo_CHANGED:
			aboutToolbar.Sensitive = true;
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "Adapter information refreshed";
			// About rows are refreshed only while an adapter page set is shown.
			if (_curr_nbview == _adapter_nbview || _curr_nbview == _adapter_gw_nbview) {
				PopulateAboutTV_Adapter(adapter);
			}
			break;
		case Insight.Event.Values.DeviceInfo_CHANGED:
			aboutToolbar.Sensitive = true;
			if (_gd != null) {
				PopulateAboutTV_GD(_gd);
			}
			break;
		// Whether applied or not, the network info is reread and the combo re-enabled.
		case Insight.Event.Values.AdapterNetConfig_OK:
			PopulateNetInfo();
			netCombo.Sensitive = true;
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "Network settings applied";
			break;
		case Insight.Event.Values.AdapterNetConfig_FAILED:
			PopulateNetInfo();
			netCombo.Sensitive = true;
			ShowMessage(MessageType.Error, "Setting the network settings failed!\nPlease try again.");
			break;
		case Insight.Event.Values.AdapterInfo_FAILED:
		case Insight.Event.Values.DeviceInfo_FAILED:
			aboutToolbar.Sensitive = true;
			ShowMessage(MessageType.Error, "Refreshing the information failed.");
			break;
		case Insight.Event.Values.AdapterInstances_WARN:
			ShowMessage(MessageType.Warning, info);
			break;
		case Insight.Event.Values.EvalBoardConfig_INFO:
			// The board's idle ID checks raise it too: shown only while connecting.
			if (spinnerImage.Visible) {
				ShowProgress(info, SetInfoProgressBar);
			}
			break;
		case Insight.Event.Values.EvalBoardConfig_OK:
			spinnerImage.Visible = false;
			taskLabel.Visible = false;
			SetInfoProgressBar(1.0);
			InfoLabel.Text = info;
			// The old board button is removed before the new one is added, so a reconnect leaves
			// one; streaming and model statistics start only after the button exists.
			DeviceButtonBox.RemoveEvalBoardButton(vbuttonbox1);
			DeviceButtonBox.AddEvalBoardButton(vbuttonbox1, board, _bbox_images, OnDeviceButtonToggled);
			DeviceButtonBox.GetFirstButton(vbuttonbox1).Active = true;
			board.StartDataStreamingRequest(TJDataCallback, TJIRDataCallback);
			board.EnableModelStatsRequest(true);
			break;
		case Insight.Event.Values.EvalBoardStats_UPDATED:
			DeviceButtonBox.TJButtonUpdate(DeviceButtonBox.GetFirstButton(vbuttonbox1), board);
			if (_curr_nbview == _evalboard_nbview) {
				PopulateAboutTV_EvalBoard(board);
			}
			break;
		case Insight.Event.Values.EvalBoardModelStats_UPDATED:
			PopulateModelStatsTV_EvalBoard(board);
			// Calibration progress is the buffered point count over 1000: 250 points shows 0.25;
			// once CalDone the bar is full.
			SetModelCalProgressBar(board.CalDone ? 1.0 : board.CalBufCount / 1000.0);
			if (!board.CalDone) {
				calInfoLabel.LabelProp = "Calibrating: " + board.CalBufCount + " points, " + board.CalIterCount + " iterations";
				caltrigButton.Sensitive = calfacButton.Sensitive = calbootButton.Sensitive = false;
			} else if (calInfoLabel.LabelProp.StartsWith("Calibrating")) {
				calInfoLabel.LabelProp = "Calibration complete";
				caltrigButton.Sensitive = calfacButton.Sensitive = calbootButton.Sensitive = true;
			}
			break;
		case Insight.Event.Values.EvalBoardUSB_STATUS:
			InfoLabel.Text = "Evaluation board: " + info;
			break;
		case Insight.Event.Values.EvalBoardRescan_POLL:
			InfoLabel.Text = info;
			break;
		case Insight.Event.Values.EvalBoardRescan_OK:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "Evaluation board restarted";
			board.EnableModelStatsRequest(true);
			break;
		case Insight.Event.Values.EvalBoardRescan_FAIL:
			ShowMessage(MessageType.Error, "The evaluation board did not come back: " + info);
			break;
		case Insight.Event.Values.EvalBoardSetup_CLOSED:
			_tj_board_setup_dialog = null;
			break;
		case Insight.Event.Values.VceCompWindow_CLOSED:
			_vce_comp_window = null;
			break;
		case Insight.Event.Values.Offer_DfltFirmware:
			// The default package is programmed only if the user accepts the offer.
			if (OfferUpgrade(info)) {
				ProgramDefaultPackage();
			}
			break;
		case Insight.Event.Values.Require_DfltFirmware:
			// The adapter stays connected only to be upgraded: the connect has ended.
			spinnerImage.Visible = false;
			taskLabel.Visible = false;
			disconnectAction.Sensitive = true;
			ShowMessage(MessageType.Warning, info);
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "The adapter firmware needs to be upgraded";
			ProgramDefaultPackage();
			break;
		case Insight.Event.Values.AdapterUpdate_START:
		case Insight.Event.Values.GDUpdate_START:
			// Nothing else can be done while an update runs; the visible progress bars tell which update it is.
			Sensitive = false;
			// A gate drive update shows its progress bar and greys the device list; an adapter
			// update hides that bar.
			SetGDUpdateScreenActive(ev == Insight.Event.Values.GDUpdate_START);
			SetUpdateProgressBar(0.0);
			SetUpdateOverallProgressBar(0.0);
			SetGDUpdateProgressBar(0.0);
			// The overall range resets to the full 0 to 100 until a file announces its own.
			_update_start = 0;
			_update_end = 100;
			InfoLabel.Text = info;
			break;
		case Insight.Event.Values.Update_INFO:
			// An adapter file comes as "start%, end%, text": the overall bar covers that range as the file goes.
			string[] range = info.Split(new char[] { ',' }, 3);
			// Example: "20,60,Writing app" sets the range to 20 to 60 and passes "20,Writing app"
			// on, so this event's bar reads 0.2.
			if (range.Length == 3 && int.TryParse(range[0], out _update_start) && int.TryParse(range[1], out _update_end)) {
				info = range[0] + "," + range[2];
			}
			// While a drive update runs the status bar takes the progress; otherwise the adapter's
			// overall bar does.
			ShowProgress(info, gdfuProgBar.Visible ? (Action<double>)SetInfoProgressBar : SetUpdateOverallProgressBar);
			break;
		case Insight.Event.Values.AdapterUpdate_INFO:
			// The file's own fraction is mapped into its range: with 20 to 60 and the file half
			// done, the overall bar shows (20 + 40 × 0.5) / 100 = 0.4.
			ShowProgress(info, f => {
				SetUpdateProgressBar(f);
				SetUpdateOverallProgressBar((_update_start + (_update_end - _update_start) * f) / 100.0);
			});
			break;
		case Insight.Event.Values.UpdateBootup_START:
			InfoLabel.Text = "Restarting the adapter..";
			break;
		case Insight.Event.Values.UpdateBootup_INFO:
			ShowProgress(info, SetUpdateProgressBar);
			break;
		case Insight.Event.Values.UpdateBootup_OK:
			// AdapterUpdate_OK follows.
			break;
		case Insight.Event.Values.UpdateBootup_FAIL:
			InfoLabel.Text = "The adapter did not boot up: " + info;
			break;
		case Insight.Event.Values.AdapterUpdate_OK:
			Sensitive = true;
			InfoLabel.Text = info;
			// The updated adapter is left at its shell, where only a new connection starts SCPI again.
			DoDisconnect();
			// Queued with Invoke, so the reconnect runs only after this event's handling returns.
			Gtk.Application.Invoke(delegate { DoConnect(); });
			break;
		case Insight.Event.Values.AdapterUpdate_FAIL:
			Sensitive = true;
			InfoLabel.Text = info;
			ShowMessage(MessageType.Error, info + "\n\nPlease try again. Contact Caldatro support for assistance if errors persist.");
			break;
		case Insight.Event.Values.DeviceUpdate_INFO:
			ShowProgress(info, SetGDUpdateProgressBar);
			break;
		case Insight.Event.Values.GDUpdate_RECOVERY_OK:
			InfoLabel.Text = "The gate drive is running its application again";
			break;
		case Insight.Event.Values.GDUpdate_RECOVERY_FAIL:
			ShowMessage(MessageType.Error, "The gate drive's original application could not be restored.");
			break;
		case Insight.Event.Values.GDUpdate_OK:
		case Insight.Event.Values.GDUpdate_FAIL:
			Sensitive = true;
			SetGDUpdateScreenActive(false);
			InfoLabel.Text = info;
			if (ev == Insight.Event.Values.GDUpdate_FAIL) {
				ShowMessage(MessageType.Error, "The gate drive's firmware update has failed.");
			}
			// The worker marked an updated drive for a full read, which a scan does.
			PIAdapter.ScanDevicesRequest();
			break;
		case Insight.Event.Values.Measurements_UPDATED:
			// One update refreshes the rows of every drive, not only the selected one.
			foreach (GateDrive g in adapter.GateDrives) {
				UpdateMeasurements(g);
			}
			break;
		case Insight.Event.Values.EventSummaries_UPDATED:
			ShowEventSummaries(adapter);
			break;
		case Insight.Event.Values.EventReset_OK:
		case Insight.Event.Values.EventReset_FAILED:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = info;
			// Clear is offered again only for a selected drive that has an event summary.
			evsumm_clearAction1.Sensitive = _gd != null && _gd.HasEventSummary;
			break;
		case Insight.Event.Values.SyncADCHold_OK:
		case Insight.Event.Values.SyncADCHold_FAILED:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = (ev == Insight.Event.Values.SyncADCHold_OK) ? "Measurement sample point set" : "Setting the measurement sample point failed";
			break;
		case Insight.Event.Values.Pulse_Cfg_CHANGED:
			PulsesChanged();
			break;
		case Insight.Event.Values.Pulse_Period_Valid:
			// Pulse_Cfg_CHANGED follows and checks the pulses at the new period.
			break;
		case Insight.Event.Values.Pulse_Period_Invalid:
			// An invalid period disables Go whatever the pulses are.
			SetPulseControlsValid(false);
			break;
		case Insight.Event.Values.PulseCfg_OK:
		case Insight.Event.Values.PulseCfg_FAIL:
			SetInfoProgressBar(1.0);
			EnablePulseControls(true, _pulses_running);
			if (ev == Insight.Event.Values.PulseCfg_FAIL) {
				ShowMessage(MessageType.Error, "Configuring the pulses failed.");
			}
			break;
		case Insight.Event.Values.Pulse_tv0_ROWACTIVE:
		case Insight.Event.Values.Pulse_tv0_ROWSELECTED:
		case Insight.Event.Values.Pulse_tv1_ROWACTIVE:
		case Insight.Event.Values.Pulse_tv1_ROWSELECTED:
		case Insight.Event.Values.Pulse_tv2_ROWACTIVE:
		case Insight.Event.Values.Pulse_tv2_ROWSELECTED:
		case Insight.Event.Values.Pulse_tv3_ROWACTIVE:
		case Insight.Event.Values.Pulse_tv3_ROWSELECTED:
			// The values are declared in pairs per channel, tv0 first.
			PulseCfgTreeView.StartEditing(_pwm_tvs[(ev - Insight.Event.Values.Pulse_tv0_ROWACTIVE) / 2], "Value");
			break;
		case Insight.Event.Values.ScatPlotPopped_END:
			// A pop-out window that closed itself un-ticks its action.
			scatPopOutAction.Active = false;
			break;
		case Insight.Event.Values.ScopePlotPopped_END:
			scopePopOutAction.Active = false;
			break;
		case Insight.Event.Values.LTPlotPopped_END:
			ltPopOutAction.Active = false;
			break;
		case Insight.Event.Values.IRDisplayPopped_END:
			IRPopOutAction.Active = false;
			break;
		case Insight.Event.Values.ScatPlotConfig_CHANGED:
			ScatOptionsUpdated();
			break;
		case Insight.Event.Values.ScatPlotDevice_ENTERED:
		case Insight.Event.Values.ScatPlotDevicePlot_END:
			// The temperature scale goes with one device's plot, not with the overview.
			if (_iv_scat.PoppedOut) {
				_popped_out_scat_window.ShowTemp(!_iv_scat.DisplayingOverview());
			} else {
				tjDrawScatTemp.Visible = !_iv_scat.DisplayingOverview();
			}
			break;
		case Insight.Event.Values.ScopePlot_SINGLESHOT:
			ivScopeSaveToPNG.Sensitive = true;
			break;
		case Insight.Event.Values.ScopePlot_RESIZED:
			// The scope and the long-term plot rebuild and repaint their surfaces themselves.
			break;
		case Insight.Event.Values.Cfg_CHANGED:
		case Insight.Event.Values.Cfg_REVERTED:
			// Every edit or revert recolours the drive's button and resets Apply and Revert.
			ShowCfgChanges();
			break;
		case Insight.Event.Values.CfgChanges_DO:
		case Insight.Event.Values.CfgChanges_UNDO:
		case Insight.Event.Values.CfgChanges_REDO:
			InfoLabel.Text = info;
			if (_doing_config_write || _reverting_config_write) {
				// A write (or its undo or redo) is under way: the window waits for CfgWrite_OK/FAILED.
				Sensitive = false;
			} else {
				// With no write pending, the undo and redo buttons follow the history at once.
				SetUndoRedoButtons(_curr_changes);
				ShowCfgChanges();
			}
			break;
		case Insight.Event.Values.CfgWrite_OK:
		case Insight.Event.Values.CfgWrite_FAILED:
			// Either outcome ends the write: the window is usable again and both flags clear
			// before the buttons are refreshed, so a failed write does not leave the window
			// locked.
			Sensitive = true;
			_doing_config_write = false;
			_reverting_config_write = false;
			SetInfoProgressBar(1.0);
			InfoLabel.Text = info;
			SetUndoRedoButtons(_curr_changes);
			ShowCfgChanges();
			if (ev == Insight.Event.Values.CfgWrite_FAILED) {
				ShowMessage(MessageType.Error, "Writing the configuration failed. " + info);
			}
			break;
		case Insight.Event.Values.CfgIncorrect_EDIT:
		case Insight.Event.Values.CfgFatal_Err:
			ShowMessage(MessageType.Error, info);
			break;
		case Insight.Event.Values.Treeview_ROWACTIVE:
			CfgTreeView.StartEditing(treeview1, "Value");
			break;
		case Insight.Event.Values.Treeview_ROWSELECTED:
			// Selecting a row starts no edit; activating it does.
			break;
		case Insight.Event.Values.Treeview_COMBOSTART:
			// Combo cells raise their own start and stop events; the shared edit handlers are
			// called with null sender and arguments, so they must cope with both.
			TreeViewEditStartHndlr(null, null);
			break;
		case Insight.Event.Values.Treeview_COMBOSTOP:
			TreeViewEditEndHndlr(null, null);
			break;
		case Insight.Event.Values.FNWrite_OK:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = info;
			// The buttons and About show the new name.
			DeviceButtonBox.AddGDButtons(vbuttonbox1, adapter, _gd_infos, _gd, _bbox_images, OnDeviceButtonToggled);
			if (_gd != null) {
				PopulateAboutTV_GD(_gd);
			}
			break;
		case Insight.Event.Values.NTCLUTWrite_OK:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = info;
			if (_gd != null) {
				PopulateAboutTV_GD(_gd);
			}
			break;
		case Insight.Event.Values.GDUFMDump_OK:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "UFM exported to " + info;
			break;
		case Insight.Event.Values.GDUFMWriteDump_OK:
			SetInfoProgressBar(1.0);
			InfoLabel.Text = "UFM imported from " + info;
			// The worker marked the drive for a full read, which a scan does.
			PIAdapter.ScanDevicesRequest();
			break;
		case Insight.Event.Values.FNWrite_FAILED:
			ShowMessage(MessageType.Error, "Writing the gate drive name failed. " + info);
			break;
		case Insight.Event.Values.NTCLUTWrite_FAILED:
			ShowMessage(MessageType.Error, "Writing the NTC table failed. " + info);
			break;
		case Insight.Event.Values.GDUFMDump_FAIL:
			ShowMessage(MessageType.Error, "The UFM could not be exported to " + info);
			break;
		case Insight.Event.Values.GDUFMWriteDump_FAIL:
			ShowMessage(MessageType.Error, "The UFM could not be imported from " + info);
			break;
		case Insight.Event.Values.CfgData_UPDATED:
			InfoLabel.Text = info;
			// The model is rebuilt only for a selected drive outside its bootloader that has an
			// info entry; the tree is then repopulated with the current change history.
			if (_gd != null && !_gd.InBootloader && _gd_infos.ContainsKey(_gd.IPv6Address)) {
				_gd_infos[_gd.IPv6Address].UpdateCfgModel(_gd);
				CfgTreeView.Populate(treeview1, _gd_infos[_gd.IPv6Address].CfgModel, _curr_changes, TreeViewEditStartHndlr, TreeViewEditEndHndlr);
			}
			break;
		case Insight.Event.Values.CfgData_FAILED:
			ShowMessage(MessageType.Error, info);
			break;
		}
	}
}
