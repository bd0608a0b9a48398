/*
 * Lets the user edit gate-drive configurations and PWM pulse settings in the main window.
 * Configuration edits live in a tree view and are converted to and from GateDriveConfig objects
 * through CfgTreeView. File loads and writes to a drive go through the _curr_changes history, so
 * they can be undone. The _doing_config_write and _reverting_config_write flags are set before a
 * CfgWriteChange is done, undone or redone. Per-drive state is kept in _gd_infos, keyed by IPv6
 * address. Pulse editing keeps master/slave links in _pulse_masters and _master_slaves, and keeps
 * the period in _period_ms, shown in µs, ms or Hz.
 */
using System;
using Gtk;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using LanviVel;
using LanviVel.GUI;
using static LanviVel.GUI.DeviceButtonBox;
using static LanviVel.GUI.DeviceNotebook;
using static LanviVel.PWM.ComboBox;
using PWM = LanviVel.PWM;
using static LanviVel.PWM.PulseCfgTreeView;
using Insight;
using static Insight.Event;

public partial class MainWindow : Gtk.Window
{
	/// <summary>
	/// Clamps fraction into 0..1 and shows a truncated whole percentage, e.g. 1.3 becomes 1.0 and
	/// "100%", and 0.756 shows "75%".
	/// </summary>
	private void SetProgressBar(Gtk.ProgressBar bar, double fraction)
	{
		if(fraction>1.0) {
			fraction=1.0;
		} else if(fraction<0.0) {
			fraction=0.0;
		}
		bar.Fraction=fraction;
		bar.Text=((int)(fraction*100)).ToString() + "%";
	}
		
	/// <summary>
	/// Reloads the tree from the selected drive's stored Config, discarding edits, and announces
	/// the revert; with no drive selected it throws instead.
	/// </summary>
	private void RevertTreeView(TreeView tv)
	{
		if(_gd!=null) {
			CfgTreeView.UpdateFromCfg(tv,_gd.Config);
			Event.RaiseEvent(Values.Cfg_REVERTED,"Reverted by button");
		} else {
			throw new MissingMemberException("Internal error on revertion");
		}
		
	}

	/// <summary>
	/// Activating a row in the Value column is ignored; any other column raises the row-activated
	/// event.
	/// </summary>
	protected void OnTreeview1RowActivated (object o, RowActivatedArgs args)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(args.Column.Title=="Value") {
			return;
		}
		
		Event.RaiseEvent(Event.Values.Treeview_ROWACTIVE,"TODO?");
	}
	
	/// <summary>
	/// Exceptions thrown by event subscribers are written to the console so they do not escape back
	/// into the GTK signal handler.
	/// </summary>
	private void TreeView1SelectionChanged(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		try
		{
			Event.RaiseEvent(Event.Values.Treeview_ROWSELECTED,"TODO?");
		}
		catch(System.Exception ex)
		{
			Console.WriteLine(ex);
		}	
	}

	/// <summary>
	/// Rebuilds _gd_infos for the drives the adapter now reports, reusing an existing GdInfo when
	/// its IPv6 address is still present. The old entries are copied to dis_gd_infos, and each
	/// drive found there is moved back, so whatever remains afterwards belongs to drives that have
	/// disappeared. Addresses must be unique, since Dictionary.Add throws on a repeated key.
	/// </summary>
	private void BuildStructures(Adapter adapter)
	{
		if(_gd_infos==null) {
			_gd_infos=new Dictionary<string, GdInfo>();
		}
		Dictionary<string, GdInfo> dis_gd_infos=new Dictionary<string, GdInfo>(_gd_infos);
		_gd_infos.Clear();
		foreach(GateDrive gate_drive in adapter.GateDrives) {
			GdInfo gd_info;
			try
			{
				gd_info=dis_gd_infos[gate_drive.IPv6Address];
				// A reused entry whose Changes is null is replaced by a fresh GdInfo; if the drive
				// is supported, the replacement still gets the model and notebook refresh below.
				if ( gd_info.Changes == null )
				{
					gd_info = new GdInfo(gate_drive, gdConfigNotebook, _gd_nb_pages, _gd_bld_nb_pages);
				}
				_gd_infos.Add(gate_drive.IPv6Address, gd_info);
				dis_gd_infos.Remove(gate_drive.IPv6Address);
				// Unsupported drives keep their entry but their config model and notebook pages
				// are not refreshed.
				if ( !gate_drive.Unsupported )
				{
					gd_info.UpdateCfgModel(gate_drive);
					gd_info.UpdateNBView(gate_drive, _gd_nb_pages, _gd_bld_nb_pages);
				}
			}
			catch(KeyNotFoundException)
			{
				gd_info=new GdInfo(gate_drive, gdConfigNotebook, _gd_nb_pages, _gd_bld_nb_pages);
				_gd_infos.Add(gate_drive.IPv6Address, gd_info);
			}
		}
		// Toggle timers for gate drives that are no longer present need to be stopped.
		foreach (KeyValuePair<string, GdInfo> pair_gd_info in dis_gd_infos)
		{
			// Stops the timer and drops the reference, so a departed drive's timer cannot fire
			// again.
			if ( pair_gd_info.Value.ToggleTimer!=null ) { pair_gd_info.Value.ToggleTimer.Stop();   pair_gd_info.Value.ToggleTimer=null; }
		}
	}

	/// <summary>
	/// Loads a configuration file as an undoable change to the tree. An empty config of the type
	/// matching the selected drive's PldPartNumber is filled from the file. The load is then
	/// wrapped in a FromFileCfgChange and passed through _curr_changes. The early returns for an
	/// unknown type or an unreadable file leave the progress bar at 0.
	/// </summary>
	protected void OnCfgopenActionActivated (object sender, EventArgs e)
	{
		SetInfoProgressBar(0.0);

		InfoLabel.Text = "";
		PIAdapter.Instance.UserActiveOnGUI();
		string cfg_file=Files.GetOpenFileNameSelector(
			"Choose the configuration file to open",
			Files.MakeCfgFileFilter());
		if(cfg_file!=null)
		{
			bool result;
			GateDriveConfig cfg;
			// GetConfig returns false when the part number has no known configuration type, so
			// there is nothing to load the file into.
			if(!GateDriveConfigFactory.GetConfig(_gd.PldPartNumber,out cfg)) 
			{
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"This gate drive has an unknown configuration type!");
				md.Run();
				md.Destroy();
				return;
			}

			try
			{
				result=cfg.FromFile(cfg_file);
			}
			catch(FileAccessException ex)
			{
				InfoLabel.Text = "Configuration load from file failed";
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"The file " + cfg_file + " could not be opened. The error was:\n" + ex.Message);
				md.Run();
				md.Destroy();
				return;
			}

			if(!result) 
			{
				InfoLabel.Text = "Configuration load from file failed";
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"The file " + cfg_file + " is not a valid configuration file for this gate drive.");
				md.Run();
				md.Destroy();
			}
			else
			{
				InfoLabel.Text = "Configuration loaded from file " + cfg_file;

				GateDriveConfig gd_cfg;
				// Snapshots the tree as it is before the load; it is passed to the change as the
				// pre-change configuration, beside the loaded one.
				CfgTreeView.ToCfg(treeview1, _gd, out gd_cfg);
				
				FromFileCfgChange cch=new FromFileCfgChange(treeview1, gd_cfg, cfg, cfg_file);
				_curr_changes.Do(cch);

				// If the file matches what the drive already holds, the tree ends up unchanged, so
				// a revert is announced instead of a change.
				if ( CfgTreeView.IsChanged(treeview1) )
				{
					Event.RaiseEvent(Event.Values.Cfg_CHANGED,"TODO");
				}
				else
				{
					Event.RaiseEvent(Event.Values.Cfg_REVERTED,"TODO");
				}
			}
			SetInfoProgressBar(1.0);
		}
	}

	/// <summary>
	/// Writes the tree's current configuration to a file, forcing a .cfg extension. Nothing is
	/// added to the undo history.
	/// </summary>
	protected void OnCfgsaveActionActivated (object sender, EventArgs e)
	{
		SetInfoProgressBar(0.0);

		InfoLabel.Text = "";
		PIAdapter.Instance.UserActiveOnGUI();
		string cfg_file=Files.GetSaveFileNameSelector(
			"Enter the filename to save the configuration",
			Files.MakeCfgFileFilter());
		if(cfg_file!=null)
		{

			GateDriveConfig cfg;
			CfgTreeView.ToCfg(treeview1, _gd, out cfg);

			// ChangeExtension replaces or appends the extension, e.g. "setup.txt" becomes
			// "setup.cfg" and "setup" becomes "setup.cfg".
			if(System.IO.Path.GetExtension(cfg_file)!=".cfg") {
				cfg_file=System.IO.Path.ChangeExtension(cfg_file,".cfg");
			}

			bool result;
			try
			{
				result=cfg.ToFile(cfg_file);
			}
			catch(FileAccessException ex)
			{
				InfoLabel.Text = "Configuration save to file failed";
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"The file " + cfg_file + " could not be written. The error was:\n" + ex.Message);
				md.Run();
				md.Destroy();
				return;
			}
            
			if(!result) {
				InfoLabel.Text = "Configuration write to file failed";
				MessageDialog md=new MessageDialog(this, DialogFlags.DestroyWithParent,
						MessageType.Error, 
						ButtonsType.Ok,
						"Saving configuration to " + cfg_file + " failed");
				md.Run();
				md.Destroy();
			}
			else
			{
				// Only the file name is shown, not the full path used for writing.
				InfoLabel.Text = "Configuration written to file " + System.IO.Path.GetFileName(cfg_file);
			}

			SetInfoProgressBar(1.0);
		}
	}

	/// <summary>
	/// Peeks before undoing so the flag is already set while the CfgWriteChange's undo runs. The
	/// buttons are cleared because a drive write is about to happen.
	/// </summary>
	protected void OnUndoActionActivated(object sender, EventArgs e)
	{
		Change cch=_curr_changes.PeekNextUndoChange();
		PIAdapter.Instance.UserActiveOnGUI();
		if ( cch is CfgWriteChange )
		{
			_reverting_config_write = true;
			DefaultUndoRedoButtons();
		}
		_curr_changes.Undo();
	}

	/// <summary>
	/// Mirror of undo: a redone CfgWriteChange runs with _doing_config_write set and the buttons
	/// cleared.
	/// </summary>
	protected void OnRedoActionActivated(object sender, EventArgs e)
	{
		Change cch=_curr_changes.PeekNextRedoChange();
		PIAdapter.Instance.UserActiveOnGUI();
		if ( cch is CfgWriteChange )
		{
			_doing_config_write = true;
			DefaultUndoRedoButtons();
		}
		_curr_changes.Redo();
	}

	/// <summary>
	/// Enables each button only when its stack is non-empty, and uses the next change's description
	/// as the tooltip.
	/// </summary>
	private void SetUndoRedoButtons(Changes changes)
	{
		undoAction.Sensitive = (changes.UndoCount>0);
		redoAction.Sensitive = (changes.RedoCount>0);
		undoAction.Tooltip = changes.NextUndoDescription();
		redoAction.Tooltip = changes.NextRedoDescription();
	}

	/// <summary>
	/// Clears the buttons before dropping the whole change history.
	/// </summary>
	private void ResetUndoRedo()
	{
		DefaultUndoRedoButtons();
		_curr_changes.Clear();
	}		

	private void DefaultUndoRedoButtons()
	{
		undoAction.Tooltip = "";
		redoAction.Tooltip = "";
		undoAction.Sensitive = false;
		redoAction.Sensitive = false;
	}
    /// <summary>
    /// Creates the apply, apply-to-all and revert buttons in applybuttonbox from embedded image
    /// resources, and wires each one to its handler.
    /// </summary>
    private void BuildApplyButtons()
	{
		Image img;

		img=Gtk.Image.LoadFromResource("InsightConfig.gatedrive_applytoone.png");

		_apply_button=AddButton(applybuttonbox, img, "Apply Config to Gate Drive",
			"applyButton", applyButtonPressed);

		_apply_button.TooltipText="Write this configuration into the selected gate drive";

		img=Gtk.Image.LoadFromResource("InsightConfig.gatedrive_applytoall.png");
		_applytoall_button=AddButton(applybuttonbox, img, "Apply this Config to all\ncompatible Gate Drives",
			"applyallButton", applytoallButtonPressed);

		_applytoall_button.TooltipText="Write this configuration into ALL compatible gate drives connected to the Adapter";

		img=Gtk.Image.LoadFromResource("InsightConfig.gatedrive_revert.png");
		_revert_button=AddButton(applybuttonbox, img, "Undo all changes",
			"revertButton", revertButtonPressed);

		_revert_button.TooltipText="Revert back to the configuration that is actually on the selected gate drive";
	}

	/// <summary>
	/// Writes the tree's configuration to the selected drive as an undoable CfgWriteChange holding
	/// the drive's current Config and the new one. The flag is set and the buttons are cleared
	/// before Do. The whole window is then made insensitive.
	/// </summary>
	protected void applyButtonPressed(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(_gd!=null) {
			DefaultUndoRedoButtons();
			_doing_config_write = true;

			GateDriveConfig new_cfg;
			CfgTreeView.ToCfg(treeview1, _gd, out new_cfg);
			
			CfgWriteChange cch=new CfgWriteChange(treeview1, _gd.Config, new_cfg, _gd);
			_curr_changes.Do(cch);
			Sensitive=false;
		} else {
			throw new MissingMemberException("Internal error on apply");
		}
	}

	/// <summary>
	/// Copies the tree's configuration to every other drive whose config Name matches the selected
	/// drive's, after a confirmation listing them. filteredGds is a deferred LINQ query, so each
	/// Count() and the foreach re-evaluate it against the adapter's current GateDrives. These
	/// writes bypass _curr_changes and cannot be undone.
	/// </summary>
	protected void applytoallButtonPressed(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();

		IEnumerable<GateDrive> filteredGds = 
			from g in PIAdapter.Instance.GateDrives where 
			(g.Config.Name()==_gd.Config.Name() && _gd!=g) select g;
		
		Console.WriteLine("Applyto all: " + filteredGds.Count().ToString() + " found for " + _gd.Config.Name());
		if(filteredGds.Count()==0) 
		{
			MessageDialog md = new MessageDialog(this, 
				DialogFlags.DestroyWithParent, 
				MessageType.Info, 
				ButtonsType.Ok, 
				"There are no compatible gate drives attached.");
			md.Run();
			md.Destroy();
			return;
		}
        
		string gdstring="\n";
		foreach(GateDrive d in filteredGds)
		{
			gdstring+=d.Name + " - (" + d.ProductCode + " attached to port " +
				d.PortNumber + ")\n";
		}
		MessageDialog md2=new MessageDialog(this, 
			DialogFlags.DestroyWithParent, MessageType.Question, 
			ButtonsType.OkCancel, 
			"Are you sure that you want to apply this configuration to\nthe following " 
			+ filteredGds.Count() 
			+ " compatible gate drive" 
			+ (filteredGds.Count()>1 ? "s" : "" ) + "?\n" 
			+ gdstring);
		
		ResponseType response=(ResponseType)md2.Run();
		md2.Destroy();
		if(response==ResponseType.Ok) 
		{
			// Note: ensuring old changes for the other gate drives don't lapse
			if(AreAnyOtherConfigsChanged(_gd, filteredGds))
			{
				MessageDialog wmd = new MessageDialog(this, 
									DialogFlags.DestroyWithParent, 
									MessageType.Question, 
									ButtonsType.OkCancel, 
									"Unsaved changes have been made to the other Gate Drive's configurations, are you sure?");
				response=(ResponseType)wmd.Run();
				wmd.Destroy();
				if(response!=ResponseType.Ok) {
					return;
				}
			}
			DefaultUndoRedoButtons();
			
            _doing_config_write = true;
            
			foreach(GateDrive f_gd in filteredGds)
			{
				GateDriveConfig new_cfg;
				// A configuration is built from the same tree for each target, so every target
				// receives the selected drive's settings.
				CfgTreeView.ToCfg(treeview1, _gd, out new_cfg);
					
					f_gd.SetConfig(new_cfg);

					// The drive is given the new config, reinitialised, and marked as updated.
					PIAdapter.Instance.InitGDFromFS(f_gd, false);
					
					f_gd.ConfigUpdated = true;
					
					// The target's own edit history is dropped, and both the base and the current
					// model are loaded with new_cfg, so IsTreeModelChanged sees it as unchanged.
					// Each target must already have a _gd_infos entry, or the indexer throws
					// KeyNotFoundException.
					_gd_infos[f_gd.IPv6Address].Changes.Clear();
                    
                    // Load the memory model with the new cfg!
					CfgTreeView.UpdateTreeModelBaseFromCfg(_gd_infos[f_gd.IPv6Address].CfgModel, new_cfg);
					CfgTreeView.UpdateTreeModelFromCfg(_gd_infos[f_gd.IPv6Address].CfgModel, new_cfg);
				
					// The target's device button is shown as unchanged, and the window is made
					// insensitive.
					SetGDButtonUnchanged(GetButtonFromGateDrive(vbuttonbox1, f_gd), f_gd);
					Sensitive = false;
			}
			DefaultUndoRedoButtons();
		}
	}

	/// <summary>
	/// Discards all edits on the selected drive and its undo/redo history.
	/// </summary>
	protected void revertButtonPressed(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		RevertTreeView(treeview1);
		ResetUndoRedo();
	}

	/// <summary>
	/// Passing null excludes no drive, so every eligible drive in the adapter is checked.
	/// </summary>
	private	bool AreAnyConfigsChanged()
	{
		return AreAnyOtherConfigsChanged(null);
	}
	
	private	bool AreAnyOtherConfigsChanged(GateDrive current_gd)
	{
		return AreAnyOtherConfigsChanged(current_gd, PIAdapter.Instance.GateDrives);
	}

	/// <summary>
	/// Returns true at the first drive that is not current_gd, is not in the bootloader, has a
	/// GdInfo, and whose config model differs from its base. Drives failing any of these tests are
	/// skipped.
	/// </summary>
	private bool AreAnyOtherConfigsChanged(GateDrive current_gd, IEnumerable<GateDrive> gds)
	{
		foreach(GateDrive gate_drive in gds) 
		{
			if(gate_drive!=current_gd && !gate_drive.InBootloader && _gd_infos.ContainsKey(gate_drive.IPv6Address)) 
			{
				if ( CfgTreeView.IsTreeModelChanged(_gd_infos[gate_drive.IPv6Address].CfgModel) )
				{
					return true;
				}
			}
		}
		return false;
	}



	/// <summary>
	/// Each channel's drawing area redraws its pulse only if the pulse list has that many entries,
	/// using the spin buttons' min/max as the visible range. The same pattern holds for channels 1
	/// to 3.
	/// </summary>
	protected void OnPwmCh0DaExposeEvent (object o, ExposeEventArgs args)
	{
		if(_pwm_pulses.Count>=1)
		{
			_pwm_pulses[0].Draw((Gtk.DrawingArea)o,pwm_spin_min.Value,pwm_spin_max.Value);
		}
	}

	protected void OnPwmCh1DaExposeEvent (object o, ExposeEventArgs args)
	{
		if(_pwm_pulses.Count>=2)
		{
			_pwm_pulses[1].Draw((Gtk.DrawingArea)o,pwm_spin_min.Value,pwm_spin_max.Value);
		}
	}

	protected void OnPwmCh2DaExposeEvent (object o, ExposeEventArgs args)
	{
		if(_pwm_pulses.Count>=3)
		{
			_pwm_pulses[2].Draw((Gtk.DrawingArea)o,pwm_spin_min.Value,pwm_spin_max.Value);
		}
	}

	protected void OnPwmCh3DaExposeEvent (object o, ExposeEventArgs args)
	{
		if(_pwm_pulses.Count>=4)
		{
			_pwm_pulses[3].Draw((Gtk.DrawingArea)o,pwm_spin_min.Value,pwm_spin_max.Value);
		}
	}

	/// <summary>
	/// Same rule as the configuration tree: activation on the Value column is ignored. The same
	/// pattern holds for each channel's handlers below.
	/// </summary>
	protected void Onpwm_ch0_tvRowActivated (object o, RowActivatedArgs args)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(args.Column.Title=="Value") {
			return;
		}
		Event.RaiseEvent(Event.Values.Pulse_tv0_ROWACTIVE,"TODO?");
	}

	private void pwm_ch0_tvSelectionChanged(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		try
		{
			// Only the channel-0 handler also logs every selection change to the console.
			Console.WriteLine("Selection changed");
			Event.RaiseEvent(Event.Values.Pulse_tv0_ROWSELECTED,"TODO?");
		}
		catch(System.Exception ex)
		{
			Console.WriteLine(ex);
		}	
	}

	protected void Onpwm_ch1_tvRowActivated (object o, RowActivatedArgs args)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(args.Column.Title=="Value") {
			return;
		}
		Event.RaiseEvent(Event.Values.Pulse_tv1_ROWACTIVE,"TODO?");
	}

	private void pwm_ch1_tvSelectionChanged(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		try
		{
			Event.RaiseEvent(Event.Values.Pulse_tv1_ROWSELECTED,"TODO?");
		}
		catch(System.Exception ex)
		{
			Console.WriteLine(ex);
		}	
    }

	protected void Onpwm_ch2_tvRowActivated (object o, RowActivatedArgs args)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(args.Column.Title=="Value") {
			return;
		}
		Event.RaiseEvent(Event.Values.Pulse_tv2_ROWACTIVE,"TODO?");
	}

	private void pwm_ch2_tvSelectionChanged(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		try
		{
			Event.RaiseEvent(Event.Values.Pulse_tv2_ROWSELECTED,"TODO?");
		}
		catch(System.Exception ex)
		{
			Console.WriteLine(ex);
		}	
	}

	protected void Onpwm_ch3_tvRowActivated (object o, RowActivatedArgs args)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		if(args.Column.Title=="Value") {
			return;
		}
		Event.RaiseEvent(Event.Values.Pulse_tv3_ROWACTIVE,"TODO?");
	}

	private void pwm_ch3_tvSelectionChanged(object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		try
		{
			Event.RaiseEvent(Event.Values.Pulse_tv3_ROWSELECTED,"TODO?");
		}
		catch(System.Exception ex)
		{
			Console.WriteLine(ex);
		}	
	}

	/// <summary>
	/// Records idx as a master once, and offers it as a master choice in every other channel's
	/// combo; a channel is never offered itself as a master.
	/// </summary>
	private void AddMaster(int idx)
	{
		if(!_pulse_masters.Contains(idx)) {
			_pulse_masters.Add(idx);
			for(int i=0; i<_pwm_combos.Count(); i++) {
				if(i!=idx) {
					LanviVel.PWM.ComboBox.AddMaster(_pwm_combos[i], i, idx);
				}
			}
		}
	}

	/// <summary>
	/// Undoes a master: each of its slaves is reset to a Single pulse with StartOffset 0 and its
	/// tree refreshed. Then idx is withdrawn as a master option from every combo, including its
	/// own, and its slave list is emptied. Does nothing if idx is not a master.
	/// </summary>
	private void RemoveMaster(int idx)
	{
		if(_pulse_masters.Contains(idx)) {
			_pulse_masters.Remove(idx);
			System.Console.WriteLine("remove master "+idx.ToString());
			foreach(int slave in _master_slaves[idx]) {
				System.Console.WriteLine("remove slave "+slave.ToString());
				LanviVel.PWM.ComboBox.SetPulseType(_pwm_combos[slave],
						LanviVel.PWM.Pulse.Type.Single, PWMComboChanged);
				_pwm_pulses[slave].Set(LanviVel.PWM.Pulse.Param.StartOffset, 0);
				Update(_pwm_tvs[slave]);
			}

			for(int i=0; i<_pwm_combos.Count(); i++) {
					System.Console.WriteLine("remove master with "+i.ToString()+
							","+idx.ToString());
					LanviVel.PWM.ComboBox.RemoveMaster(_pwm_combos[i], i, idx, PWMComboChanged);
			}
			
			_master_slaves[idx].Clear();
			
			Event.RaiseEvent(Event.Values.Pulse_Cfg_CHANGED, "TODO");
		}

	}


	/// <summary>
	/// Keeps the master/slave bookkeeping in step with a channel's pulse-type combo. Becoming a
	/// master registers the port; any other choice unregisters it, which is a no-op if it was not
	/// one. The port is then removed from every slave list and re-added only under its chosen
	/// master, so a repeated selection never duplicates it. Example: channel 2 set as slave of
	/// master 0 leaves _master_slaves[0] holding 2 and keeps its offset.
	/// </summary>
	private void PWMComboChanged(object sender, EventArgs e)
	{
		Gtk.ComboBox combo=(Gtk.ComboBox)sender;
		int port;
		PIAdapter.Instance.UserActiveOnGUI();
		if(LanviVel.PWM.ComboBox.GetPort(combo, out port)) {
			// Re-runs the filter on the channel's tree model after the pulse type changes.
			if ( ((Gtk.TreeModelFilter)_pwm_tvs[port].Model) != null )   ((Gtk.TreeModelFilter)_pwm_tvs[port].Model).Refilter();
			
			if(_pwm_pulses.Count>=port+1) {
				if(IsMaster(combo)) {
					AddMaster(port);
				} else {
					RemoveMaster(port);
				}
				foreach(List<int> l in _master_slaves) {
					if(l.Contains(port)) {
						l.Remove(port);
					}
				}
				int slave_port, master_port;
				// A channel that is not a slave of anything has its StartOffset reset to 0.
				if(LanviVel.PWM.ComboBox.GetSlaveMaster(combo, out slave_port, out master_port)) {
					if(port==slave_port) {
						_master_slaves[master_port].Add(port);
					} else {
						_pwm_pulses[port].Set(LanviVel.PWM.Pulse.Param.StartOffset, 0);
					}
				} else {
					_pwm_pulses[port].Set(LanviVel.PWM.Pulse.Param.StartOffset, 0);
				}
				_pwm_pulses[port].SetPulseType(GetPulseType(combo));
			}
			Event.RaiseEvent(Event.Values.Pulse_Cfg_CHANGED, "TODO");
		}
	}

	/// <summary>
	/// Editing either bound switches to a user-chosen view. A bound that crosses the other is
	/// pushed back to one unit inside it; setting Value re-raises ValueChanged, and that second
	/// call does the redraw. The step is 1% of the range, e.g. min 0 and max 50 gives 0.5.
	/// </summary>
	protected void OnPwmSpinMinValueChanged (object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		_pwm_using_custom_view = true;
		if(pwm_spin_min.Value >= pwm_spin_max.Value) {	
			pwm_spin_min.Value=pwm_spin_max.Value-1;
			return;
		}
		foreach(DrawingArea da in _pwm_das) {
			da.QueueDraw();
		}
		double step=(pwm_spin_max.Value-pwm_spin_min.Value)/100.0;
		pwm_spin_min.Adjustment.StepIncrement=step;
		pwm_spin_max.Adjustment.StepIncrement=step;
	}

	/// <summary>
	/// Mirror of the min handler: a max at or below min is set to min+1 before anything is redrawn.
	/// </summary>
	protected void OnPwmSpinMaxValueChanged (object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		_pwm_using_custom_view = true;
		if(pwm_spin_max.Value <= pwm_spin_min.Value) {	
			pwm_spin_max.Value=pwm_spin_min.Value+1;
			return;
		}
		foreach(DrawingArea da in _pwm_das) {
			da.QueueDraw();
		}
		double step=(pwm_spin_max.Value-pwm_spin_min.Value)/100.0;
		pwm_spin_max.Adjustment.StepIncrement=step;
		pwm_spin_min.Adjustment.StepIncrement=step;
	}

	protected void OnPwmPeriodUnitsComboChanged (object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		SetPwmPeriodSpin();
	}

	/// <summary>
	/// Shows _period_ms in the unit chosen by the combo (0 µs, 1 ms, 2 Hz), after rounding to whole
	/// clocks. The spin's bounds are derived from MIN_PERIOD_US and MAX_PERIOD_MS. In Hz the bounds
	/// swap, because a longer period is a lower frequency.
	/// </summary>
	private void SetPwmPeriodSpin()
	{
		double period_us=PWM.Pulse.round_to_clocks(_period_ms*1e3);
		pwm_period_spin.Numeric=false;
		switch(pwm_period_units_combo.Active) {
		case 0: // us
			pwm_period_spin.Adjustment.Upper=1e3*PWM.Pulse.MAX_PERIOD_MS;
			pwm_period_spin.Adjustment.Lower=PWM.Pulse.MIN_PERIOD_US;
			pwm_period_spin.Adjustment.StepIncrement=100;
			pwm_period_spin.Value=period_us;
			pwm_period_spin.Digits=2;
			pwm_period_label.Text="Period:";
			break;
		case 1: // ms
			pwm_period_spin.Adjustment.Upper=PWM.Pulse.MAX_PERIOD_MS;
			pwm_period_spin.Adjustment.Lower=1e-3*PWM.Pulse.MIN_PERIOD_US;
			pwm_period_spin.Adjustment.StepIncrement=0.1;
			pwm_period_spin.Value=(period_us/1e3);
			pwm_period_spin.Digits=5;
			pwm_period_label.Text="Period:";
			break;
		case 2: // Hz
			pwm_period_spin.Adjustment.Upper=1e6/PWM.Pulse.MIN_PERIOD_US;
			pwm_period_spin.Adjustment.Lower=1e3/PWM.Pulse.MAX_PERIOD_MS;
			// The frequency is 1e6/period_us, e.g. 1000 µs gives 1000 Hz, and the step is a
			// thousandth of the value, here 1 Hz.
			pwm_period_spin.Value=1e6/period_us;
			pwm_period_spin.Adjustment.StepIncrement=(pwm_period_spin.Value)/1e3;
			pwm_period_spin.Digits=5;
			pwm_period_label.Text="Frequency:";
			break;
		// An unknown unit index is forced back to µs.
		default:
			pwm_period_units_combo.Active=0;
			goto case 0;
		}
	}

	/// <summary>
	/// Converts the spin value back to milliseconds, e.g. 2500 µs gives 2.5 ms and 500 Hz gives
	/// 1e3/500 = 2 ms.
	/// </summary>
	private double GetPwmPeriodSpin()
	{
		switch(pwm_period_units_combo.Active) {
		case 0: // us
			return (pwm_period_spin.Value/1e3);
		case 1: // ms
			return (pwm_period_spin.Value);
		case 2: // Hz
			return (1e3/pwm_period_spin.Value);
		default:
			pwm_period_units_combo.Active=0;
			goto case 0;
		}
	}

	/// <summary>
	/// Stores the new period in ms and requests it from the adapter in seconds. It then rewrites
	/// the spin, rounded to clocks, in the current unit, and sets every pulse's Period in µs.
	/// </summary>
	protected void OnPwmPeriodSpinValueChanged (object sender, EventArgs e)
	{
		PIAdapter.Instance.UserActiveOnGUI();
		_period_ms=GetPwmPeriodSpin();
		
		PIAdapter.Instance.PulsePeriodRequest(_period_ms/1e3);
		
		SetPulseView();
		SetPwmPeriodSpin();
		Event.RaiseEvent(Event.Values.Pulse_Period_Valid, "TODO");
		foreach(PWM.Pulse pulse in _pwm_pulses) {
			pulse.Set(PWM.Pulse.Param.Period, _period_ms*1e3);
		}
		Event.RaiseEvent(Event.Values.Pulse_Cfg_CHANGED, "TODO");
	}



	/// <summary>
	/// Loads saved pulses into the adapter, then restores the combos, trees, master/slave links and
	/// period from LoadedPulseInfo. The default view is restored. On a failed load only the error
	/// is shown, and the window's pulse state is left as it was.
	/// </summary>
	protected void OnLoadPulseActionActivated (object sender, EventArgs e)
	{
		SetInfoProgressBar(0.0);
		InfoLabel.Text = "";
		PIAdapter.Instance.UserActiveOnGUI();
		string pul_file=Files.GetOpenFileNameSelector(
			"Choose the pulses file to open",
			Files.MakePulFileFilter());

		if(pul_file!=null)
		{
			bool result;
			try
			{
				result=PIAdapter.Instance.LoadPulsesFromFile(pul_file);
			}
			catch(FileAccessException ex)
			{
				InfoLabel.Text = "Load pulses from file failed";
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"The file " + pul_file + " could not be opened. The error was:\n" + ex.Message);
				md.Run();
				md.Destroy();
				return;
			}

			if(!result) 
			{
				InfoLabel.Text = "Load pulses from file failed";
				MessageDialog md=new MessageDialog(this,
					DialogFlags.DestroyWithParent,
					MessageType.Error, 
					ButtonsType.Ok,
					"The file " + pul_file +" does not contain valid pulses");
				md.Run();
				md.Destroy();
			}
			else
			{
				EnablePulseControls(false, false);
				int idx=0;
				SavedPulseInfo spi=PIAdapter.Instance.LoadedPulseInfo;
				InfoLabel.Text = "Pulses loaded from file "+pul_file;
				_pwm_using_custom_view = false;
				foreach(SavedComboInfo sci in spi.combos) {
					Gtk.ComboBox combo=_pwm_combos[idx];
					// The handler is detached while entries are restored, so PWMComboChanged does
					// not rewrite the master/slave lists mid-restore; those lists are copied from
					// the saved info afterwards.
					combo.Changed -= PWMComboChanged;
					LanviVel.PWM.ComboBox.SetEntries(combo, sci.entries, sci.active);
					combo.Changed += PWMComboChanged;
					idx++;
				}
				foreach(TreeView tv in _pwm_tvs) {
					Update(tv);
				}
				_pulse_masters=spi.pulse_masters;
				idx=0;
				// Copies as many slave lists as _master_slaves holds, so the saved info must have
				// at least that many.
				for ( idx=0 ; idx<_master_slaves.Count() ; idx+=1 )
				{
					_master_slaves[idx]=spi.master_slaves[idx];
				}
				// The period is taken from the first loaded pulse, stored in µs, and converted to
				// ms.
				_period_ms=PIAdapter.Instance.Pulses[0].Get(LanviVel.PWM.Pulse.Param.Period)/1e3;
				SetPwmPeriodSpin();
				Event.RaiseEvent(Event.Values.Pulse_Cfg_CHANGED, "TODO");
			}
			SetInfoProgressBar(1.0);
		}

	}
}
