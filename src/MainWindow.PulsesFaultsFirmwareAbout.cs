/*
 * Runs the main window's actions for the pulse generator, the gate drive event summary, adapter
 * firmware packages and the information panels. Nearly every handler first calls UserActiveOnGUI
 * on the shared Insight.PIAdapter singleton, then works through it. The file exports share one
 * pattern: ask for a path, force the extension, write, and report either a FileAccessException or
 * a false result in a modal dialog. Firmware paths turn off adapter auto scan and event refresh
 * before any dialog, and FirmwareUpdate turns them back on. Each information view keeps its
 * ListStore in a field and clears and refills it on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public partial class MainWindow : Gtk.Window
{
    /// <summary>
    /// Saves the current pulse setup by passing the channel combo boxes, the master list and the
    /// master-to-slave map to the adapter. The progress bar starts at 0 and is set to 1 only once
    /// the write has returned, whether or not it succeeded.
    /// </summary>
    protected void OnSavePulseActionActivated(object sender, EventArgs e)
    {
        SetInfoProgressBar(0);
        InfoLabel.Text = "";

        Insight.PIAdapter.Instance.UserActiveOnGUI();

        // Ask for a file to write to
        string fullpath = LanviVel.Files.GetSaveFileNameSelector("Enter the filename to save the pulses", LanviVel.Files.MakePulFileFilter());
        
        // If we got one
        if (fullpath != null) {

            // Insure it's got the right extension
            if (System.IO.Path.GetExtension(fullpath) != ".pul") {
                // The comparison is exact and case-sensitive, so "run1" and "run1.PUL" both become
                // "run1.pul", and "run1.txt" also becomes "run1.pul".
                fullpath = System.IO.Path.ChangeExtension(fullpath, ".pul");
            }

            // Write the slaves and gates to the file. Can throw exceptions
            bool ok;
            try {
                // Only FileAccessException is caught. Any other exception leaves the handler with
                // the progress bar still at 0.
                ok = Insight.PIAdapter.Instance.SavePulsesToFile(fullpath, _pwm_combos, _pulse_masters, _master_slaves);
            }
            catch (Insight.FileAccessException fae) {
                InfoLabel.Text = "Save pulses to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "The file " + fullpath + " could not be written. The error was:\n" +
                    fae.Message);
                errmd.Run();
                errmd.Destroy();
                // Returning here skips SetInfoProgressBar(1), so after an exception the bar stays
                // at 0.
                return;
            }

            // Report if not ok for any other reason
            if (!ok) {
                // A false return is a failure with no exception, so there is no error text to
                // show, only the path.
                InfoLabel.Text = "Save pulses to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "Saving pulses to " + fullpath + " failed");
                errmd.Run();
                errmd.Destroy();
            }
            else 
            {
                InfoLabel.Text = "Pulses written to file" + System.IO.Path.GetFileName(fullpath);
            }

            SetInfoProgressBar(1);
        }
    }

    /// <summary>
    /// Starts continuous output and locks every control that would change the pulse setup while it
    /// runs. Save stays enabled so the running setup can still be written out.
    /// </summary>
    protected void OnGoPulseActionActivated(object sender, EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();

        Insight.PIAdapter.Instance.EnablePulses(LanviVel.PWM.Config.Mode.Continous);

        _pulses_running = true;
        EnablePulseControls(true, _pulses_running);
        LoadPulseAction.Sensitive = false;
        SavePulseAction.Sensitive = true;
        pwm_period_spin.Sensitive = false;
        clearAction.Sensitive = false;
        pwm_period_units_combo.Sensitive = false;

        // The loop indexes _pwm_combos with the count of _pwm_tvs. Both lists must be the same
        // length and in the same channel order, with one tree view and one combo per channel.
        for (int i = 0; i < _pwm_tvs.Count(); i++)
        {
            _pwm_tvs[i].Sensitive = false;
            _pwm_combos[i].Sensitive = false;
        }
    }

    /// <summary>
    /// Mirrors OnGoPulseActionActivated. The controls are unlocked first and only then does the
    /// adapter disable the pulses.
    /// </summary>
    protected void OnStopPulseActionActivated(object sender, EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();

        _pulses_running = false;        
        EnablePulseControls(true, _pulses_running);
        LoadPulseAction.Sensitive = true;
        SavePulseAction.Sensitive = true;
        pwm_period_spin.Sensitive = true;
        clearAction.Sensitive = true;
        pwm_period_units_combo.Sensitive = true;

        Insight.PIAdapter.Instance.DisablePulses();

        for (int i = 0; i < _pwm_tvs.Count(); i++)
        {
            _pwm_tvs[i].Sensitive = true;
            _pwm_combos[i].Sensitive = true;
        }
    }

    /// <summary>
    /// Single shot leaves _pulses_running and all control sensitivity unchanged, so the editing
    /// controls stay as they were before the shot.
    /// </summary>
    protected void OnSSPulseActionActivated(object sender, EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();

        Insight.PIAdapter.Instance.EnablePulses(LanviVel.PWM.Config.Mode.Single_Shot);
    }

    /// <summary>
    /// Returns the pulse drawings from a custom view to the default one. The flag is cleared before
    /// SetPulseView so that call sees the default mode.
    /// </summary>
    protected void OnResetPulseViewActionActivated(object sender, EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();

        // Default the pulse view back to it's normal mode
        _pwm_using_custom_view = false;
        SetPulseView();

        // Redraw the pulse areas
        foreach (Gtk.DrawingArea da in _pwm_das)
        {
            // QueueDraw only schedules the repaint, so each area redraws on the next pass of the
            // GTK main loop and not inside this handler.
            da.QueueDraw();
        }
    }

    // Resets the pulses
    private void ClearPulses()
    {
        // Default the period
        _period_ms = 500;

        // Inform & sync the adapter
        Insight.PIAdapter.Instance.ClearPulses(_period_ms * 1000);

        // Master - slave relationships
        foreach (int i in _pulse_masters)
        {
            // Every master index is removed from every combo box, j being the combo's channel
            // index and i the master. After that, the slave list kept under that master in
            // _master_slaves is emptied.
            for (int j = 0; j < _pwm_combos.Count(); j++)
            {
                System.Console.WriteLine("remove master2 with " + j + "," + i);
                LanviVel.PWM.ComboBox.RemoveMaster(_pwm_combos[j], j, i, PWMComboChanged);
            }
            _master_slaves[i].Clear();
        }
        // The master list is cleared only after the loop, because changing it inside the foreach
        // would invalidate the enumeration.
        _pulse_masters.Clear();

        // PWM Pulse types
        int k = 0;
        foreach (Gtk.ComboBox cmb in _pwm_combos)
        {       
            // k pairs the nth combo with the adapter's nth pulse. The adapter's Pulses must
            // therefore be in channel order and have at least as many entries as there are combos.
            LanviVel.PWM.ComboBox.SetPulseType(cmb, Insight.PIAdapter.Instance.Pulses[k++].GetPulseType(), PWMComboChanged);
        }

        // Config tree views
        foreach (Gtk.TreeView tv in _pwm_tvs)
        {
            LanviVel.PWM.PulseCfgTreeView.Update(tv);
        }


        // The longest pulse on any gate drive
        _pwm_longest_pulse_us = 0;


        // The overall period
        SetPwmPeriodSpin();

        SetPulseView();
        // This runs after SetPulseView, so the flag is false once the reset finishes, whatever
        // view was in use before.
        _pwm_using_custom_view = false;

        // Inform any other objects in this GUI layer
        Insight.Event.RaiseEvent(Insight.Event.Values.Pulse_Cfg_CHANGED, "TODO");
    }

    /// <summary>
    /// Clears without asking for confirmation. The period goes back to 500 ms, which is sent to the
    /// adapter as 500 * 1000 = 500000, and every master-slave link is dropped.
    /// </summary>
    protected void OnClearActionActivated(object sender, System.EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();

        InfoLabel.Text = "Pulses Reset";
        ClearPulses();
    }

    protected void OnEvsummClearAction1Activated(object sender, EventArgs e)
    {
        Insight.PIAdapter.Instance.UserActiveOnGUI();
        // Nothing happens at all when the gate drive has no event summary.
        if (_gd.HasEventSummary)
        {
            Gtk.MessageDialog md = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Question, 
                    Gtk.ButtonsType.YesNo,
                    "This operation cannot be reversed - are you sure\nthat you want to reset the event counters for gate\ndrive \"" + _gd.SerialNumber + "\"?\n\nCounts since factory configuration will not be reset..");
            Gtk.ResponseType r = (Gtk.ResponseType)md.Run();
            md.Destroy();
            // Any answer other than Yes, including closing the dialog, cancels the reset.
            if (r != Gtk.ResponseType.Yes) return;

            // The menu item is disabled before the counters are reset and is not re-enabled here.
            evsumm_clearAction1.Sensitive = false;
            _gd.EventSummary.ResetAll();
        }
    }

    /// <summary>
    /// Exports the gate drive's event summary as a text file. It follows the same path prompt,
    /// extension check, error handling and progress bar rules as saving pulses.
    /// </summary>
    protected void OnEvsummExportTextActivated(object sender, EventArgs e)
    {
        SetInfoProgressBar(0);
        InfoLabel.Text = "";

        Insight.PIAdapter.Instance.UserActiveOnGUI();

        // Ask for a file to write to
        string fullpath = LanviVel.Files.GetSaveFileNameSelector("Enter the filename to save the fault report text file to", LanviVel.Files.MakeTxtFileFilter());
        
        // If we got one
        if (fullpath != null) {

            Insight.GateDriveConfig returnConfig;
            // The configuration tree view is converted against _gd before the export is written.
            LanviVel.GUI.CfgTreeView.ToCfg(treeview1, _gd, out returnConfig);

            // Insure it's got the right extension
            if (System.IO.Path.GetExtension(fullpath) != ".txt") {
                // As with pulses, "faults" and "faults.TXT" both become "faults.txt".
                fullpath = System.IO.Path.ChangeExtension(fullpath, ".txt");
            }

            bool ok;
            try {
                ok = _gd.EventSummaryToTextFile(fullpath);
            }
            catch (Insight.FileAccessException fae) {
                InfoLabel.Text = "Fault report save to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "The file " + fullpath + " could not be written. The error was:\n" +
                    fae.Message);
                errmd.Run();
                errmd.Destroy();
                // The early return leaves the progress bar at 0, while a false result still sets
                // it to 1 below.
                return;
            }

            // Report if not ok for any other reason
            if (!ok) {
                InfoLabel.Text = "Fault report save to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "Saving fault report to " + fullpath + " failed");
                errmd.Run();
                errmd.Destroy();
            }
            else 
            {
                InfoLabel.Text = "Fault report written to file" + System.IO.Path.GetFileName(fullpath);
            }

            SetInfoProgressBar(1);
        }
    }

    /// <summary>
    /// Does the same as the text export but with a CSV filter, the ".csv" extension and
    /// EventSummaryToCsvFile.
    /// </summary>
    protected void OnEvsummExportCSVActivated(object sender, EventArgs e)
    {
        SetInfoProgressBar(0);
        InfoLabel.Text = "";

        Insight.PIAdapter.Instance.UserActiveOnGUI();

        // Ask for a file to write to
        string fullpath = LanviVel.Files.GetSaveFileNameSelector("Enter the filename to save the fault report CSV file to", LanviVel.Files.MakeCsvFileFilter());
        
        // If we got one
        if (fullpath != null) {

            Insight.GateDriveConfig returnConfig;
            LanviVel.GUI.CfgTreeView.ToCfg(treeview1, _gd, out returnConfig);

            // Insure it's got the right extension
            if (System.IO.Path.GetExtension(fullpath) != ".csv") {
                // "faults" and "faults.CSV" both become "faults.csv".
                fullpath = System.IO.Path.ChangeExtension(fullpath, ".csv");
            }

            bool ok;
            try {
                ok = _gd.EventSummaryToCsvFile(fullpath);
            }
            catch (Insight.FileAccessException fae) {
                InfoLabel.Text = "Fault report save to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "The file " + fullpath + " could not be written. The error was:\n" +
                    fae.Message);
                errmd.Run();
                errmd.Destroy();
                return;
            }

            // Report if not ok for any other reason
            if (!ok) {
                InfoLabel.Text = "Fault report save to file failed";
                
                // Write an error
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "Saving report to " + fullpath + " failed");
                errmd.Run();
                errmd.Destroy();
            }
            else 
            {
                InfoLabel.Text = "Fault report written to file" + System.IO.Path.GetFileName(fullpath);
            }

            SetInfoProgressBar(1);
        }
    }

    /// <summary>
    /// Updates the adapter firmware from a package file the user picks. Scanning and event refresh
    /// are paused before the file dialog. If a file is chosen, FirmwareUpdate switches them back
    /// on; if not, this method does.
    /// </summary>
    protected void OnOpenPkgActionActivated(object sender, EventArgs e)
    {
        var adp = Insight.PIAdapter.Instance;
        adp.AutoScan(false);
        adp.AutoRefreshEvents(false);

        Insight.PIAdapter.Instance.UserActiveOnGUI();

        // Ask for a package file to open
        string fullpath = LanviVel.Files.GetOpenFileNameSelector("Choose the package file to open", LanviVel.Files.MakePkgFileFilter());
        
        // If we got one
        if (fullpath != null) {
            // A false result covers an invalid package, a cancel at either confirmation, or a
            // failed AdapterUpgrade. For an invalid package FirmwareUpdate has already shown its
            // own error, so the user sees that message and then this warning.
            if (FirmwareUpdate(fullpath))
            {
                System.Console.WriteLine("Upgrade ok!");

            }
            else
            {
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Warning, 
                    Gtk.ButtonsType.Ok,
                    "An error occured or the update was cancelled.\n\nIf an error has occured, please try again. Contact Caldatro support for assistance if errors persist.");
                errmd.Run();
                errmd.Destroy();
            }
        }
        else
        {
            // This applies the same rule as the end of FirmwareUpdate. Auto scan comes back only
            // when the SCPI version is at least 0.8 and there is exactly one SCPI instance, and
            // event refresh always comes back.
            if (adp.SCPIVersion >= 0.8 && adp.SCPIInstances == 1)
            {
                adp.AutoScan(true);
            }
            adp.AutoRefreshEvents(true);
        }
    }

    /// <summary>
    /// Scanning and event refresh are paused here and switched back on inside FirmwareUpdate, or by
    /// ProgramDefaultPackage when it fails before reaching it.
    /// </summary>
    protected void OnPuDfltPkgActivated(object sender, EventArgs e)
    {
        var adp = Insight.PIAdapter.Instance;

        adp.UserActiveOnGUI();
        adp.AutoScan(false);
        adp.AutoRefreshEvents(false);
        ProgramDefaultPackage();
    }

    /// <summary>
    /// Removes the previous temporary directory, extracts the embedded package into a new one, then
    /// flashes it. The new directory is kept after the update and removed at the start of the next
    /// call. The resource name is "InsightConfig." followed by GetDftlUpdateFileName(), so both
    /// must stay in step. Any exception, including a missing resource, is logged and shown, and
    /// scanning and event refresh come back as FirmwareUpdate brings them back.
    /// </summary>
    private void ProgramDefaultPackage()
    {
        // The name is read once and used both for the temporary file path and for the resource
        // name.
        string dftl_fn = GetDftlUpdateFileName();
        try {
            // The previous call's directory is removed before the field is pointed at a new random
            // directory.
            RemoveUpdateTempFile();
            _default_update_tempdir = CreateTempDir();

            System.Console.WriteLine("Created: " + _default_update_tempdir);

            // Plain concatenation works here because CreateTempDir returns the path with a
            // trailing separator.
            string dftl_fp = _default_update_tempdir + dftl_fn;
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(dftl_fp))
            {
                // Read the update file from the embedded resource
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("InsightConfig." + dftl_fn);
                // Copying through BaseStream writes the resource bytes unchanged, without the
                // StreamWriter's text encoding.
                stream.CopyTo(sw.BaseStream);
                sw.Close();
            }

            FirmwareUpdate(dftl_fp);
        } catch (Exception ex)
        {
            System.Console.WriteLine("Error in ProgramDefaultPackage:");
            System.Console.WriteLine(ex);
            ShowMessage(Gtk.MessageType.Error, "The default package could not be programmed.\n" + ex.Message);
            // This uses the same auto scan condition that FirmwareUpdate applies at its end.
            Insight.PIAdapter.Instance.AutoScan(Insight.PIAdapter.Instance.SCPIVersion >= 0.8 && Insight.PIAdapter.Instance.SCPIInstances == 1);
            Insight.PIAdapter.Instance.AutoRefreshEvents(true);
        }
    }

    /// <summary>
    /// Creates a uniquely named directory under the system temp path and returns it ending with a
    /// separator. For example, a temp path of "/tmp/" and a random name r give "/tmp/r/".
    /// </summary>
    private string CreateTempDir()
    {
        string tmpDirPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

        // The trailing separator lets callers append a file name directly, as
        // ProgramDefaultPackage and RemoveUpdateTempFile do.
        string newTmpDir = tmpDirPath + System.IO.Path.DirectorySeparatorChar;
        System.IO.Directory.CreateDirectory(newTmpDir);

        return newTmpDir;
    }


    /// <summary>
    /// Shows the gate drive's details in aboutTV. The adapter and evaluation board methods bind
    /// their own stores to the same aboutTV, so whichever of the three ran last is what the user
    /// sees.
    /// </summary>
    private void PopulateAboutTV_GD(Insight.GateDrive gd)
    {
        // The column headings
        List<string> columnHeaders = new List<string>(new string[] {"Name", "Value"});

        // Both branches fill the store the same way; the null check only makes sure the ListStore
        // is created once and then reused.
        if (_gd_about_ls == null)
        {
            // Create the TreeView model data if this is the first time we've been called
            _gd_about_ls = new Gtk.ListStore(typeof (string), typeof (string));
            PopulateAboutLs_GD(_gd_about_ls, gd);
        }
        else
        {
            // ... otherwise just refresh the model's data. The ListStore is created since
            // we need it to persist between calls so the user can expand and view the tree in
            // more detail
            PopulateAboutLs_GD(_gd_about_ls, gd);
        }

        // Populate the TreeView - with or without column headers
        LanviVel.GUI.BasicTreeView.Populate(aboutTV, columnHeaders, _gd_about_ls);
    }

    private void PopulateAboutLs_GD(Gtk.ListStore ls, Insight.GateDrive gd)
    {
        // The store is cleared first, so a refresh replaces the rows instead of adding a second
        // copy of them.
        ls.Clear();
        ls.AppendValues("Product Code", gd.ProductCode);
        ls.AppendValues("Serial Number", gd.SerialNumber);
        // A null friendly name is shown as "Not assigned."
        ls.AppendValues("Name", gd.FriendlyName != null ? gd.FriendlyName : "Not assigned.");
        ls.AppendValues("Application Part Number", gd.AppPartNumber);
        ls.AppendValues("Bootloader Part Number", gd.BldPartNumber);
        ls.AppendValues("CPLD Part Number", gd.PldPartNumber);
        ls.AppendValues("HDLC Address", gd.HDLCAddress);
        ls.AppendValues("IPv6 Link-Local Address", gd.IPv6Address);
        ls.AppendValues("Measurement Sample Time", gd.AdcHoldTime.ToString());
        ls.AppendValues("Event Summary Supported?", gd.HasEventSummary ? "Yes" : "No");
        // The row is the inverse of HasNoPhysicalConfig, so a drive with a physical configuration
        // shows "Yes".
        ls.AppendValues("Configured?", !gd.HasNoPhysicalConfig ? "Yes" : "No");
        ls.AppendValues("Physical PIA Port Number", gd.PortNumber.ToString());
        ls.AppendValues("Logical PIA Device Index", gd.Index.ToString());
        ls.AppendValues("Switching Cycle Count", gd.LifeCycleCount.ToString());
        ls.AppendValues("Power On Resets", gd.PowerOnResets.ToString());
        ls.AppendValues("Watchdog Resets", gd.WatchdogResets.ToString());
        ls.AppendValues("Software Resets", gd.SoftwareResets.ToString());
        ls.AppendValues("Low Power Resets", gd.LowPowerResets.ToString());
        ls.AppendValues("Repeated Resets", gd.RepeatedResets.ToString());
        ls.AppendValues("Last Reset", gd.LastReset);
        ls.AppendValues("Application valid?", gd.HasValidApp ? "Yes" : "No");
        ls.AppendValues("System Mode", gd.InBootloader ? "Bootloader" : "Application");
        ls.AppendValues("NALP Mode", gd.NalpMode.ToString());
        ls.AppendValues("Bootloader Cause", gd.BootCause.ToString());
        ls.AppendValues("Legacy Protocol Buffers", gd.LegacyProtoBuf ? "Yes" : "No");
        // Capability is judged by whether the resource database has a setting at that exact path,
        // not by whether a table is loaded. Whether a table is loaded is the next row.
        ls.AppendValues("NTC LUT Capable", gd.ResourceDB.Settings.FirstOrDefault(r => r.FullPath == "/settings/ntc_cfg/nelems") != null ? "Yes" : "No");
        ls.AppendValues("NTC LUT Present", gd.NtcLut != null ? "Yes" : "No");
        if (gd.NtcLut != null)
        {
            // The list is flat, so leading spaces in the name stand in for nesting. Two spaces
            // mark table details and four mark individual files and resources.
            ls.AppendValues("  Valid?", gd.NtcLut.Valid ? "Yes" : "No");
            if (gd.NtcLut.Valid)
            {
                // B and R25 are listed only for a valid table.
                ls.AppendValues("  B", gd.NtcLut.B.ToString());
                ls.AppendValues("  R25", gd.NtcLut.R25.ToString());
            }
        }
        ls.AppendValues("File System?", gd.FS != null ? "Yes" : "No");
        if (gd.FS != null)
        {
            // Files are numbered from 1 in the order gd.FS.Files yields them.
            int i = 1;
            ls.AppendValues("  File Count?", gd.FS.Files.Count.ToString());
            string filetype;
            foreach (Insight.UFMFile f in gd.FS.Files)
            {
                // Unknown and any value not listed both show as "Unknown", so enum values added
                // later still produce a row.
                switch (f.Type)
                {
                    case Insight.FSFileType.FriendlyName:
                        filetype = "Friendly Name";
                        break;
                    case Insight.FSFileType.RgOffValues:
                        filetype = "RgOff Values";
                        break;
                    case Insight.FSFileType.RgSoftOffValues:
                        filetype = "RgSoftOff Values";
                        break;
                    case Insight.FSFileType.RgOnValues:
                        filetype = "RgOn Values";
                        break;
                    case Insight.FSFileType.HighVceRgOffValues:
                        filetype = "HighVceRgOff Values";
                        break;
                    case Insight.FSFileType.CgeValues:
                        filetype = "Cge Values";
                        break;
                    case Insight.FSFileType.SwitchingConfig:
                        filetype = "Switching Configuration";
                        break;
                    case Insight.FSFileType.Unknown:
                        filetype = "Unknown";
                        break;
                    default:
                        filetype = "Unknown";
                        break;
                }
                // For example, a Cge file of 128 bytes at address 4096 shown third gives "    File
                // 3" with "Cge Values (Length = 128 bytes, Address = 4096)".
                ls.AppendValues("    File " + i.ToString(), filetype + " (Length = " + f.GetLength().ToString() + " bytes, Address = " + f.GetAddress().ToString() + ")");
                i++;
            }
        }
        ls.AppendValues("CoAP Resources", gd.ResourceDB.Resources.Count().ToString());
        // OrderBy is a stable sort, so resources of the same type keep the order they have in the
        // database.
        foreach (LanviVel.CoAPResource r in gd.ResourceDB.Resources.OrderBy(x => x.Type))
        {
            ls.AppendValues("    Type: " + r.Type.ToString(), r.FullPath);
        }
    }


    /// <summary>
    /// Shows the adapter's details in the shared aboutTV, using its own persistent store and the
    /// same create-once, refill-every-time rule as the gate drive view.
    /// </summary>
    private void PopulateAboutTV_Adapter(Insight.Adapter adapter)
    {
        // The column headings
        List<string> columnHeaders = new List<string>(new string[] {"Name", "Value"});

        if (_adapter_about_ls == null)
        {
            // Create the TreeView model data if this is the first time we've been called
            _adapter_about_ls = new Gtk.ListStore(typeof (string), typeof (string));
            PopulateAboutLs_Adapter(_adapter_about_ls, adapter);
        }
        else
        {
            // ... otherwise just refresh the model's data. The ListStore is created since
            // we need it to persist between calls so the user can expand and view the tree in
            // more detail
            PopulateAboutLs_Adapter(_adapter_about_ls, adapter);
        }

        // Populate the TreeView - with or without column headers
        LanviVel.GUI.BasicTreeView.Populate(aboutTV, columnHeaders, _adapter_about_ls);
    }

    private void PopulateAboutLs_Adapter(Gtk.ListStore ls, Insight.Adapter adapter)
    {
        // The store is cleared first, so each refresh replaces the earlier rows.
        ls.Clear();
        ls.AppendValues("Manufacturer", adapter.Manufacturer);
        ls.AppendValues("Model", adapter.Model);
        ls.AppendValues("Part Number", adapter.PartNumber);
        ls.AppendValues("Port Count", adapter.PortCount.ToString());
        ls.AppendValues("Compatibility Mode", adapter.CompatibilityMode ? "Enabled" : "Disabled");
        ls.AppendValues("Gateway Mode", adapter.GatewayMode ? "Enabled" : "Disabled");
        ls.AppendValues("Firmware Release", adapter.Release);
        ls.AppendValues("Connection", adapter.GetConnection().Name());
        ls.AppendValues("SCPI Version", adapter.SCPIVersion.ToString());
        ls.AppendValues("Attached Devices", adapter.DeviceCount.ToString());
        ls.AppendValues("Using DHCP?", adapter.NetCfgUseDHCP ? "Yes" : "No");
        ls.AppendValues("IP Address", adapter.ActualIPAddress.ToString());
        ls.AppendValues("Network Mask", adapter.ActualNetMask.ToString());
        ls.AppendValues("Default Gateway", adapter.ActualDefGateway.ToString());
        // The SCPI Instances row appears only when the adapter's SCPI version is at least
        // Insight.Constants.MinSCPIInstancesVersion.
        if (adapter.SCPIVersion >= Insight.Constants.MinSCPIInstancesVersion)
        {
            ls.AppendValues("SCPI Instances", adapter.SCPIInstances.ToString());
        }
    }

    /// <summary>
    /// Unlike the about views, modelStatsTreeview is bound to the store only on the first call.
    /// Later calls just clear and refill the store the tree view already shows.
    /// </summary>
    private void PopulateModelStatsTV_EvalBoard(VELMENEX.EvalBoard board)
    {
        if (_model_stats_ls == null)
        {
            // Create the TreeView model data if this is the first time we've been called
            // The column headings
            List<string> columnHeaders = new List<string>(new string[] {"Name", "Value"});

            _model_stats_ls = new Gtk.ListStore(typeof (string), typeof (string));
            PopulateModelStatsLs(_model_stats_ls, board);

            // Populate the TreeView - with or without column headers
            LanviVel.GUI.BasicTreeView.Populate(modelStatsTreeview, columnHeaders, _model_stats_ls);
        }
        else
        {
            // ... otherwise just refresh the model's data. The ListStore is created since
            // we need it to persist between calls so the user can expand and view the tree in
            // more detail
            _model_stats_ls.Clear();
            // PopulateModelStatsLs does not clear the store itself, so the caller must clear it.
            // On the first call the new store is already empty.
            PopulateModelStatsLs(_model_stats_ls, board);
        }
    }


    /// <summary>
    /// Appends four rows for each of the four device stat sets, in the order Il, Dl, Iu, Du. Then
    /// come the calibration counters and the task timing figures, with dashed separator rows
    /// between the groups.
    /// </summary>
    private void PopulateModelStatsLs(Gtk.ListStore ls, VELMENEX.EvalBoard board)
    {
            PopulateDevStats(ls, board.IlStats);
            PopulateDevStats(ls, board.DlStats);
            PopulateDevStats(ls, board.IuStats);
            PopulateDevStats(ls, board.DuStats);
            ls.AppendValues("-------------", "-------------");
            ls.AppendValues("Cal buf count", board.CalBufCount.ToString());
            ls.AppendValues("Cal iter count", board.CalIterCount.ToString());
            ls.AppendValues("Cal done", board.CalDone.ToString());
            ls.AppendValues("-------------", "-------------");
            ls.AppendValues("HiPri Task Max Duration(us)", board.HiPriMaxUs.ToString());
            ls.AppendValues("LoPri Task Max Duration(us)", board.LoPriMaxUs.ToString());
            ls.AppendValues("HiPri Task Max Avg Duration(us)", board.HiPriMaxAvgUs.ToString());
            ls.AppendValues("LoPri Task Max Avg Duration(us)", board.LoPriMaxAvgUs.ToString());
            ls.AppendValues("HiPri Task Last Avg Duration(us)", board.HiPriLastAvgUs.ToString());
            ls.AppendValues("LoPri Task Last Avg Duration(us)", board.LoPriLastAvgUs.ToString());
            ls.AppendValues("Enqueue fail count", board.EnqueueFailCount.ToString());
    }

    private void PopulateDevStats(Gtk.ListStore ls, SCPI.ModelDevStats s)
    {
        // Indexes 0 to 8 are read directly, so V0n and kn must each have at least nine elements.
        // Each row name starts with s.Name to tell the four devices apart.
        ls.AppendValues(s.Name + " V0n", s.V0n[0].ToString() + ", " + s.V0n[1].ToString() + ", " + s.V0n[2].ToString() + ", " + s.V0n[3].ToString() + ", " + s.V0n[4].ToString() + ", " + s.V0n[5].ToString() + ", " + s.V0n[6].ToString() + ", " + s.V0n[7].ToString() + ", " + s.V0n[8].ToString());
        ls.AppendValues(s.Name + " kn", s.kn[0].ToString() + ", " + s.kn[1].ToString() + ", " + s.kn[2].ToString() + ", " + s.kn[3].ToString() + ", " + s.kn[4].ToString() + ", " + s.kn[5].ToString() + ", " + s.kn[6].ToString() + ", " + s.kn[7].ToString() + ", " + s.kn[8].ToString());
        ls.AppendValues(s.Name + " tau", s.tau.ToString());
        ls.AppendValues(s.Name + " R", s.R.ToString());
    }

    /// <summary>
    /// Shows the evaluation board's details in the shared aboutTV, using its own persistent store
    /// and the same create-once, refill rule.
    /// </summary>
    private void PopulateAboutTV_EvalBoard(VELMENEX.EvalBoard board)
    {
        // The column headings
        List<string> columnHeaders = new List<string>(new string[] {"Name", "Value"});

        if (_evalboard_stats_ls == null)
        {
            // Create the TreeView model data if this is the first time we've been called
            _evalboard_stats_ls = new Gtk.ListStore(typeof (string), typeof (string));
            PopulateAboutLS_EvalBoard(_evalboard_stats_ls, board);
        }
        else
        {
            // ... otherwise just refresh the model's data. The ListStore is created since
            // we need it to persist between calls so the user can expand and view the tree in
            // more detail
            PopulateAboutLS_EvalBoard(_evalboard_stats_ls, board);
        }

        // Populate the TreeView - with or without column headers
        LanviVel.GUI.BasicTreeView.Populate(aboutTV, columnHeaders, _evalboard_stats_ls);
    }

    private void PopulateAboutLS_EvalBoard(Gtk.ListStore ls, VELMENEX.EvalBoard board)
    {
            // The store is cleared first, so each refresh replaces the earlier rows.
            ls.Clear();
            ls.AppendValues("Manufacturer", board.Manufacturer);
            ls.AppendValues("Model", board.Model);
            ls.AppendValues("Part number", board.PartNumber);
            ls.AppendValues("FTP root", board.FTPRootPath);
            ls.AppendValues("SCPI version", board.SCPIVersion.ToString());
            ls.AppendValues("Device rated current", board.DeviceRatedCurrent.ToString() + " Amps");
            ls.AppendValues("tjest version", "v" + board.TjEstVersion.ToString());
            ls.AppendValues("tjest rt version", "v" + board.TjEstRtVersion.ToString());
            ls.AppendValues("Master path", board.MasterPath);
            ls.AppendValues("Master free space", board.MasterFreeSpaceMbs.ToString() + "Mb");
            ls.AppendValues("Slave count", board.SlaveCount.ToString());
            // SlavePaths and SlavesFreeSpaceMbs must each hold at least SlaveCount entries. Slaves
            // are numbered from 1 in the row names.
            for (int i = 0; i < board.SlaveCount; i++)
            {
                ls.AppendValues("Slave " + (i+1).ToString() + " path", board.SlavePaths[i].ToString());
                ls.AppendValues("Slave " + (i+1).ToString() + " free space", board.SlavesFreeSpaceMbs[i].ToString() + "Mb");
            }
            ls.AppendValues("Logging IR sensors?", board.IRLoggingEnabled ? "Enabled" : "Disabled");
            ls.AppendValues("Current logging state", board.LogState);
            // The log file rows are added only in these two exact states; any other LogState
            // string skips them.
            if (board.LogState == "Switching active" || board.LogState == "Timing out")
            {
                ls.AppendValues("Current log file", board.LogfileName);
                ls.AppendValues("Current log device free space", board.LogDevFreeSpaceMbs.ToString() + "Mb");
            }
            if (board.LogState == "Timing out")
            {
                // If IdleTimerS holds a fraction, the int cast drops it, so 12.9 is shown as "12
                // Seconds".
                ls.AppendValues("Time out remaining", ((int)board.IdleTimerS).ToString() + " Seconds");
            }
            // Replay rows are skipped only when the name is exactly "None".
            if (board.LogReplayFileName != "None")
            {
                ls.AppendValues("Replay log file", board.LogReplayFileName);
                ls.AppendValues("Replay progress", board.LogReplayPerc.ToString() + "%");
            }
            // A null IP address is shown as "Unknown?!" instead of calling ToString on it.
            ls.AppendValues("IP Address", board.IpAddress != null ? board.IpAddress.ToString() : "Unknown?!");
            ls.AppendValues("Last USB parse result", board.LastUSBParseResult);
            ls.AppendValues("DEBUG: Register read count", board.RegReadCount.ToString());
            ls.AppendValues("DEBUG: Max RTOS latency", board.MaxRTOSLatencyUs.ToString() + "μs");
            ls.AppendValues("DEBUG: Min PL queue min elements", board.MinPLQueueElems.ToString());
            ls.AppendValues("DEBUG: PL RTOS failures", board.PLRTOSFailures.ToString());
            ls.AppendValues("DEBUG: PL enqueue failures", board.PLEnqueueFailCount.ToString());
            ls.AppendValues("DEBUG: RT log queue min elements free", board.RTLogQMinElemsFree.ToString());
            ls.AppendValues("DEBUG: Spi CRC error count", board.SpiCRCErrorCount.ToString());
            ls.AppendValues("DEBUG: Log queue max elems", board.LogQMaxNelems.ToString());
    }

    /// <summary>
    /// Deletes the default package file and its temporary directory from the previous
    /// ProgramDefaultPackage call. Errors are only logged, so ProgramDefaultPackage still goes on
    /// to create a new directory.
    /// </summary>
    private void RemoveUpdateTempFile()
    {
        try {
            // A null field means no directory from an earlier call is on record, so there is
            // nothing to do.
            if (_default_update_tempdir != null)
            {
                if (System.IO.Directory.Exists(_default_update_tempdir))
                {
                    // The file name must match the one ProgramDefaultPackage wrote, which is why
                    // it comes from the same method.
                    string dftl_fn = GetDftlUpdateFileName();
                    string dftl_fp = _default_update_tempdir + dftl_fn;                    
                    if (System.IO.File.Exists(dftl_fp))
                    {
                        System.IO.File.Delete(dftl_fp);
                    }
                    // Directory.Delete without recursion only removes an empty directory. That is
                    // why the known file is deleted first; any other file left there makes this
                    // throw into the catch.
                    System.IO.Directory.Delete(_default_update_tempdir);
                }
                // If the directory was already gone, the field is still reset. If a delete threw,
                // this line is skipped and the field keeps the old path until
                // ProgramDefaultPackage overwrites it.
                _default_update_tempdir = null;
            }
        } catch (Exception ex)
        {
            System.Console.WriteLine("Failure in RemoveUpdateTempFile");
            System.Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// The returned name is used for the temporary file that is written, for the embedded resource
    /// suffix and for the file RemoveUpdateTempFile deletes.
    /// </summary>
    private string GetDftlUpdateFileName()
    {  
        return "pia_pkg_R4.0_RC1.pkg";
    }

    /// <summary>
    /// Validates a package, asks for confirmation and flashes the adapter, returning true only when
    /// AdapterUpgrade reports success. Every path that returns normally ends by switching auto scan
    /// and event refresh back on, and callers that paused them rely on this.
    /// </summary>
    private bool FirmwareUpdate(string fn)
    {
        string releaseInPkg;
        bool updated = false;
        var adp = Insight.PIAdapter.Instance;

        // AdapterUpgradeInfo both checks the package and reports its release. When it fails,
        // updated stays false and no confirmation dialogs are shown.
        if (!adp.AdapterUpgradeInfo(fn, out releaseInPkg))
        {
            // Write a message
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Error, 
                    Gtk.ButtonsType.Ok,
                    "The package file appears to be invalid."
                    );
                errmd.Run();
                errmd.Destroy();

        }
        else
        {
            // OK to now query for releases
            bool proceed = true;

            // We require user confirmation if the release in the package matches
            // the release in the Adapter since the update is pointless, but possibly desireable
            if (releaseInPkg == adp.Release)
            {
                // Write a message
                Gtk.MessageDialog errmd = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Warning, 
                    Gtk.ButtonsType.OkCancel,
                    "You are attempting to upgrade to release \"" + releaseInPkg + "\" which is\nalready present on the Adapter.\nDo you want to continue?");
                // Any response other than OK, including closing the dialog, stops the update.
                Gtk.ResponseType r = (Gtk.ResponseType)errmd.Run();
                errmd.Destroy();

                // Bail out?
                if (r != Gtk.ResponseType.Ok) proceed = false;
            }

            if (proceed)
            {
                // Do it!
                string currentReleaseMessage = adp.Release == null ? "" : ("release \"" + adp.Release + "\" ");

                // A null current release gives an empty fragment, so the text reads "current
                // firmware will be upgraded". A release R gives "current firmware release "R" will
                // be upgraded".
                Gtk.MessageDialog md = new Gtk.MessageDialog(this, 
                    Gtk.DialogFlags.DestroyWithParent, 
                    Gtk.MessageType.Warning, 
                    Gtk.ButtonsType.OkCancel,
                    "The Adapter's current firmware " + currentReleaseMessage + "will be upgraded to release \"" + releaseInPkg + "\".\n\nWARNING! This firmware update will erase any files that have been saved on the flashfile system (/mnt/flash). This only affects advanced users who have used the command line interface on the Adapter.\n\nDo you want to continue?");
                Gtk.ResponseType resp = (Gtk.ResponseType)md.Run();
                md.Destroy();

                // Only OK starts the upgrade; a cancel leaves updated false.
                if (resp == Gtk.ResponseType.Ok)
                {
                    updated = adp.AdapterUpgrade(fn);
                }
            }
        }

        // If AdapterUpgrade threw, this would be skipped; in that case ProgramDefaultPackage's
        // catch switches both back on, with the same condition.
        if (adp.SCPIVersion >= 0.8 && adp.SCPIInstances == 1)
        {
            adp.AutoScan(true);
        }
        adp.AutoRefreshEvents(true);


        return updated;
    }



}
