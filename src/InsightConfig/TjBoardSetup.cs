/*
 * Edits device configuration through a GTK window. The constructor reads four named sections from
 * the shared configs object and wraps the window's widgets in TjSetting objects, each tied by name
 * to one section. It then sets the starting visibility and sensitivity of the widgets that depend
 * on other widgets. Each widget change reaches one of the private change handlers, which update
 * those dependent widgets and rerun ValidateAllSettings to enable or disable Apply. Apply asks for
 * confirmation, calls SetValue on every setting, pushes the configs with ToFTP, raises the closed
 * event and rescans the board before destroying the window, while Cancel only raises the event and
 * closes.
 */
using Gtk;
using System;
using System.Collections.Generic;
using System.IO;
using VELMENEX;
using Insight;


namespace InsightConfig
{
    public partial class TjBoardSetup : Gtk.Window
    {
        /// <summary>
        /// Configuration set passed in by the caller. The constructor reads sections from it, and
        /// OnApplyButtonClicked sends the whole set with ToFTP after every setting has been written
        /// back.
        /// </summary>
        VELMENEX.Configs _configs;
        /// <summary>
        /// Every editable value in the window, in one list. Validation and apply both walk it in
        /// this order and stop at the first entry that fails, so an entry's position decides which
        /// failure stops the loop first.
        /// </summary>
        private List<TjSetting> _settings;
        /// <summary>
        /// One dictionary of float axis lists keyed by string, passed to every TableTjSetting. It
        /// is created before the settings list so that all the tables share this same instance.
        /// </summary>
        private Dictionary<string, List<Axis<float>>> _axis_refs;
        
        /// <summary>
        /// The bool argument only controls whether a group of extra widgets is visible. Throws if
        /// any of the four config sections is missing.
        /// </summary>
        public TjBoardSetup(VELMENEX.Configs configs, bool caldatro_user) : base(Gtk.WindowType.Toplevel)
        {
            _configs = configs;
            // Creates the widget fields from the designer-generated partial class. It must run
            // before any widget is touched below, because every setting constructor and
            // sensitivity line uses those fields.
            this.Build();
            // Apply starts disabled and the constructor never runs validation, so Apply stays
            // greyed until the first change callback finds every setting valid.
            ApplyButton.Sensitive = false;

            // All four sections are looked up by name. Because || short-circuits, the first
            // missing section skips the remaining lookups and leads straight to the exception.
            VELMENEX.Config logPropsConfig, plPropsConfig, modelConfig, appPropsConfig;
            if(!_configs.GetConfig("Logging", out logPropsConfig)  ||
                !_configs.GetConfig("Programmable Logic", out plPropsConfig) ||
                !_configs.GetConfig("Model", out modelConfig) ||
                !_configs.GetConfig("Application", out appPropsConfig))
            {
                // Thrown before the settings list exists, so no part of the window is bound to any
                // configuration.
                throw new Exception("Internal error - couldnt read configs");
            }

            // Need to store the axis a setting belongs to
            _axis_refs = new Dictionary<string, List<Axis<float>>>();

            // Initialise TJ setup infrastructure
            _settings = new List<TjSetting>{
                new CharTjSetting("Log File Prefix", logPropsConfig, LogfilePrefixEntry, SettingChanged),
                new CharTjSetting("Invalid Measurement String", logPropsConfig, InvMeasStringEntry, SettingChanged),
                new NumericEntryTjSetting("Maximum Log Size", logPropsConfig, MaxLogSizeEntry, SettingChanged),
                new NumericEntryTjSetting("Idle Timeout", logPropsConfig, IdleTimeoutEntry, SettingChanged),
                new CheckTjSetting("Log File Continuation", logPropsConfig, LogMultFilesCheck, SettingChanged),
                new CheckTjSetting("Output Raw ADC", logPropsConfig, EnableRawADCheck, RawADCSettingChanged),
                new CheckTjSetting("Raw ADC Standard Trigger Mode", logPropsConfig, EnableStdModeTrigger, SettingChanged),
                new CheckTjSetting("Log Tref2", logPropsConfig, LogTref2Check, SettingChanged),
                new CheckTjSetting("Log Tref3", logPropsConfig, LogTref3Check, SettingChanged),
                new CheckTjSetting("Use Slaves", logPropsConfig, LogSlaveUSBCheck, SettingChanged),
                new CheckTjSetting("Output Ic Per-unit", logPropsConfig, OutputPuICheck, SettingChanged),


                new NumericEntryTjSetting("Sampling Period", plPropsConfig, SamplingPeriodEntry, SettingChanged),
                new NumericEntryTjSetting("Minimum On Validity Time", plPropsConfig, TurnOnDelayEntry, SettingChanged),
                new NumericEntryTjSetting("Minimum Off Validity Time", plPropsConfig, TurnOffDelayEntry, SettingChanged),
                new NumericEntryTjSetting("Ic Scaling", plPropsConfig, ISensorScalingEntry, SettingChanged),
                new NumericEntryTjSetting("Ic Offset", plPropsConfig, ISensorOffsetEntry, SettingChanged),
                new NumericEntryTjSetting("Ic Burden Resistor Value", plPropsConfig, BurdenResistorEntry, SettingChanged),
                new CheckTjSetting("Invert Ic", plPropsConfig, InvertICheck, SettingChanged),
                new CheckTjSetting("Enable Vce Compensation", plPropsConfig, EnableVceCompCheck, VceCompSettingChanged),
                new NumericEntryTjSetting("Vce Compensation Upper", plPropsConfig, VceCompUpperEntry, SettingChanged),
                new NumericEntryTjSetting("Vce Compensation Lower", plPropsConfig, VceCompLowerEntry, SettingChanged),
                new TrefTjSetting("Tref1 Type", plPropsConfig, 
                    Tref1NTCRadio, Tref1PTCRadio, Tref1BetaEntry, Tref1R25CEntry, Tref1TrefEntry,
                    Tref1RrefEntry, Tref1AEntry, Tref1BEntry, SettingChanged),
                new TrefTjSetting("Tref2 Type", plPropsConfig, 
                    Tref2NTCRadio, Tref2PTCRadio, Tref2BetaEntry, Tref2R25CEntry, Tref2TrefEntry,
                    Tref2RrefEntry, Tref2AEntry, Tref2BEntry, SettingChanged),
                new TrefTjSetting("Tref3 Type", plPropsConfig, 
                    Tref3NTCRadio, Tref3PTCRadio, Tref3BetaEntry, Tref3R25CEntry, Tref3TrefEntry,
                    Tref3RrefEntry, Tref3AEntry, Tref3BEntry, SettingChanged),


                new EntryTjSetting("Zeroconf Host Name", appPropsConfig, FriendlyNameEntry, SettingChanged),
                new EntryTjSetting("NTP Server", appPropsConfig, NTPServerEntry, SettingChanged),
                new NetworkTjSetting("", appPropsConfig, UseDHCPCheck, IPAddressEntry, NetmaskEntry,
                    DefGatewayEntry, "Use DHCP", "IPv4 Address", "IPv4 Network Mask", "IPv4 Gateway", SettingChanged),
                new CheckTjSetting("Enable DAC Passthrough", plPropsConfig, DACPassthroughCheck, AOTestSettingChanged),
                new CheckTjSetting("Test Analogue Output Pattern", appPropsConfig, OutputADTestCheck, AOTestSettingChanged),
                new ComboTjSetting("Analogue Output AO1 Source", appPropsConfig, AO1Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO2 Source", appPropsConfig, AO2Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO3 Source", appPropsConfig, AO3Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO4 Source", appPropsConfig, AO4Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO5 Source", appPropsConfig, AO5Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO6 Source", appPropsConfig, AO6Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO7 Source", appPropsConfig, AO7Combo, SettingChanged),
                new ComboTjSetting("Analogue Output AO8 Source", appPropsConfig, AO8Combo, SettingChanged),
                new ComboTjSetting("Model Calibration", appPropsConfig, CalModeCombo, SettingChanged),
                new CheckTjSetting("Inhibit Model Calibration Storage", appPropsConfig, DisableCalStorageCheck, SettingChanged),
                new EntryTjSetting("Real-time Executable", appPropsConfig, RTExeEntry, SettingChanged),
                new EntryTjSetting("tjest Update MD5", appPropsConfig, TjestMD5Entry, SettingChanged),
                new CheckTjSetting("tjest Force Update", appPropsConfig, TjestForceUpdateCheck, SettingChanged),
                new CharTjSetting("Log Replay File", logPropsConfig, LogReplayFileEntry, SettingChanged),
                new CheckTjSetting("Loop Replay", logPropsConfig, LoopReplayCheck, SettingChanged),
                new CheckTjSetting("Enable Internal PWM", plPropsConfig, InternalPWMCheck, SettingChanged),
                new NumericEntryTjSetting("Internal PWM Frequency", plPropsConfig, InternalPWMFreqEntry, SettingChanged),
                new NumericEntryTjSetting("IR Emissivities", plPropsConfig, IREmissivitiesEntry, SettingChanged),
                new NumericEntryTjSetting("Sample Limit", plPropsConfig, SampleLimitEntry, SettingChanged),
                new CheckTjSetting("Disable File Writing", logPropsConfig, DisableLoggingCheck, SettingChanged),
                new CheckTjSetting("Verbose Logging", logPropsConfig, VerboseLoggingCheck, SettingChanged),
                new CheckTjSetting("Obfuscate Items", logPropsConfig, ParamObfuscationCheck, SettingChanged),
                new CheckTjSetting("Log IR Board Inputs", logPropsConfig, LogIRCheck, SettingChanged),
                
                new TableTjSetting("Switching Energy LUT - Lower IGBT Turn On", modelConfig,
                    tvLITurnOnEDissRowAxis, tvLITurnOnEDissColAxis,
                    new List<TreeView>{ tvLITurnOnEDissDataP1, tvLITurnOnEDissDataP2 },
                    labelLITurnOnEDissRowAxis, labelLITurnOnEDissColAxis,
                    new List<Label>{ labelLITurnOnEDissDataP1, labelLITurnOnEDissDataP2 }, 
                    SettingChanged, 
                    buttLITurnOnEDissColAdd, buttLITurnOnEDissColRm, null, null, _axis_refs),

                new TableTjSetting("Switching Energy LUT - Lower IGBT Turn Off", modelConfig,
                    tvLITurnOffEDissRowAxis, tvLITurnOffEDissColAxis,
                    new List<TreeView>{ tvLITurnOffEDissDataP1, tvLITurnOffEDissDataP2 },
                    labelLITurnOffEDissRowAxis, labelLITurnOffEDissColAxis,
                    new List<Label>{ labelLITurnOffEDissDataP1, labelLITurnOffEDissDataP2 }, 
                    SettingChanged, 
                    buttLITurnOffEDissColAdd, buttLITurnOffEDissColRm, null, null, _axis_refs),

                new TableTjSetting("IV LUT- Lower IGBT", modelConfig,
                    tvLIIVRowAxis, tvLIIVColAxis,
                    new List<TreeView>{ tvLIIVData },
                    labelLIIVRowAxis, labelLIIVColAxis, null,
                    SettingChanged,
                    buttLIIVColAdd, buttLIIVColRm, null, null, _axis_refs),

                new NumericEntryTjSetting("Zth (j-c) Lower IGBT (Foster) - R", modelConfig, entryLIFosterR, SettingChanged),
                new NumericEntryTjSetting("Zth (j-c) Lower IGBT (Foster) - tau", modelConfig, entryLIFosterTau, SettingChanged),

                new TableTjSetting("Switching Energy LUT - Upper IGBT Turn On", modelConfig,
                    tvUITurnOnEDissRowAxis, tvUITurnOnEDissColAxis,
                    new List<TreeView>{ tvUITurnOnEDissDataP1, tvUITurnOnEDissDataP2 },
                    labelUITurnOnEDissRowAxis, labelUITurnOnEDissColAxis,
                    new List<Label>{ labelUITurnOnEDissDataP1, labelUITurnOnEDissDataP2 }, 
                    SettingChanged, 
                    buttUITurnOnEDissColAdd, buttUITurnOnEDissColRm, null, null, _axis_refs),

                new TableTjSetting("Switching Energy LUT - Upper IGBT Turn Off", modelConfig,
                    tvUITurnOffEDissRowAxis, tvUITurnOffEDissColAxis,
                    new List<TreeView>{ tvUITurnOffEDissDataP1, tvUITurnOffEDissDataP2 },
                    labelUITurnOffEDissRowAxis, labelUITurnOffEDissColAxis,
                    new List<Label>{ labelUITurnOffEDissDataP1, labelUITurnOffEDissDataP2}, 
                    SettingChanged, 
                    buttUITurnOffEDissColAdd, buttUITurnOffEDissColRm, null, null, _axis_refs),

                new TableTjSetting("IV LUT- Upper IGBT", modelConfig,
                    tvUIIVRowAxis, tvUIIVColAxis,
                    new List<TreeView>{ tvUIIVData },
                    labelUIIVRowAxis, labelUIIVColAxis, null,
                    SettingChanged,
                    buttUIIVColAdd, buttUIIVColRm, null, null, _axis_refs),

                new NumericEntryTjSetting("Zth (j-c) Upper IGBT (Foster) - R", modelConfig, entryUIFosterR, SettingChanged),
                new NumericEntryTjSetting("Zth (j-c) Upper IGBT (Foster) - tau", modelConfig, entryUIFosterTau, SettingChanged),
                
                new TableTjSetting("Switching Energy LUT - Lower Diode Turn On", modelConfig,
                    tvLDTurnOnEDissRowAxis, tvLDTurnOnEDissColAxis,
                    new List<TreeView>{ tvLDTurnOnEDissDataP1, tvLDTurnOnEDissDataP2 },
                    labelLDTurnOnEDissRowAxis, labelLDTurnOnEDissColAxis,
                    new List<Label>{ labelLDTurnOnEDissDataP1, labelLDTurnOnEDissDataP2 }, 
                    SettingChanged, 
                    buttLDTurnOnEDissColAdd, buttLDTurnOnEDissColRm, null, null, _axis_refs),

                new TableTjSetting("Switching Energy LUT - Lower Diode Turn Off", modelConfig,
                    tvLDTurnOffEDissRowAxis, tvLDTurnOffEDissColAxis,
                    new List<TreeView>{ tvLDTurnOffEDissDataP1, tvLDTurnOffEDissDataP2 },
                    labelLDTurnOffEDissRowAxis, labelLDTurnOffEDissColAxis,
                    new List<Label>{ labelLDTurnOffEDissDataP1, labelLDTurnOffEDissDataP2 }, 
                    SettingChanged, 
                    buttLDTurnOffEDissColAdd, buttLDTurnOffEDissColRm, null, null, _axis_refs),

                new TableTjSetting("IV LUT- Lower Diode", modelConfig,
                    tvLDIVRowAxis, tvLDIVColAxis,
                    new List<TreeView>{ tvLDIVData },
                    labelLDIVRowAxis, labelLDIVColAxis, null,
                    SettingChanged,
                    buttLDIVColAdd, buttLDIVColRm, null, null, _axis_refs),

                new NumericEntryTjSetting("Zth (j-c) Lower Diode (Foster) - R", modelConfig, entryLDFosterR, SettingChanged),
                new NumericEntryTjSetting("Zth (j-c) Lower Diode (Foster) - tau", modelConfig, entryLDFosterTau, SettingChanged),

                new TableTjSetting("Switching Energy LUT - Upper Diode Turn On", modelConfig,
                    tvUDTurnOnEDissRowAxis, tvUDTurnOnEDissColAxis,
                    new List<TreeView>{ tvUDTurnOnEDissDataP1, tvUDTurnOnEDissDataP2 },
                    labelUDTurnOnEDissRowAxis, labelUDTurnOnEDissColAxis,
                    new List<Label>{ labelUDTurnOnEDissDataP1, labelUDTurnOnEDissDataP2 }, 
                    SettingChanged, 
                    buttUDTurnOnEDissColAdd, buttUDTurnOnEDissColRm, null, null, _axis_refs),

                new TableTjSetting("Switching Energy LUT - Upper Diode Turn Off", modelConfig,
                    tvUDTurnOffEDissRowAxis, tvUDTurnOffEDissColAxis,
                    new List<TreeView>{ tvUDTurnOffEDissDataP1, tvUDTurnOffEDissDataP2 },
                    labelUDTurnOffEDissRowAxis, labelUDTurnOffEDissColAxis,
                    new List<Label>{ labelUDTurnOffEDissDataP1, labelUDTurnOffEDissDataP2 }, 
                    SettingChanged, 
                    buttUDTurnOffEDissColAdd, buttUDTurnOffEDissColRm, null, null, _axis_refs),

                new TableTjSetting("IV LUT- Upper Diode", modelConfig,
                    tvUDIVRowAxis, tvUDIVColAxis,
                    new List<TreeView>{ tvUDIVData },
                    labelUDIVRowAxis, labelUDIVColAxis, null,
                    SettingChanged,
                    buttUDIVColAdd, buttUDIVColRm, null, null, _axis_refs),
                
                new NumericEntryTjSetting("Zth (j-c) Upper Diode (Foster) - R", modelConfig, entryUDFosterR, SettingChanged),
                new NumericEntryTjSetting("Zth (j-c) Upper Diode (Foster) - tau", modelConfig, entryUDFosterTau, SettingChanged),
                new NumericEntryTjSetting("Device rated current", modelConfig, entryCommRatedI, SettingChanged),
                new ComboTjSetting("Reference Temperature Source", modelConfig, comboCommRefTempSource, RefTempSettingChanged),
                new ComboTjSetting("Lower Tbase Reference Source", modelConfig, comboCommLowerTbaseSrc, SettingChanged),
                new ComboTjSetting("Upper Tbase Reference Source", modelConfig, comboCommUpperTbaseSrc, SettingChanged),
                new CheckTjSetting("Half-Bridge Enable", modelConfig, checkCommHBridgeMode, SettingChanged),
                new CheckTjSetting("Enable Fixed R", modelConfig, FixedRCheck, SettingChanged),
                new NumericEntryTjSetting("Fixed R Values", modelConfig, FixedRvaluesEntry, SettingChanged),
            };

            // Enable or disable the display components
            LogReplayFileEntry.Visible = caldatro_user;
            // This flag hides the listed entries, checks and labels when false. Their TjSetting
            // objects are still in _settings, so hidden fields are still validated and still have
            // SetValue called on apply.
            LogReplayFileLabel.Visible = caldatro_user;
            LoopReplayCheck.Visible = caldatro_user;
            InternalPWMCheck.Visible = caldatro_user;
            InternalPWMFreqEntry.Visible = caldatro_user;
            InternalPWMFreqLabel.Visible = caldatro_user;
            IREmissivitiesEntry.Visible = caldatro_user;
            IREmissivitiesLabel.Visible = caldatro_user;
            SampleLimitEntry.Visible = caldatro_user;
            SampleLimitLabel.Visible = caldatro_user;
            VerboseLoggingCheck.Visible = caldatro_user;
            ParamObfuscationCheck.Visible = caldatro_user;
            FixedRCheck.Visible = caldatro_user;
            FixedRvaluesEntryLabel.Visible = caldatro_user;
            FixedRvaluesEntry.Visible = caldatro_user;
            LogIRCheck.Visible = caldatro_user;

            // Set Tbase related widget states
            bool ext_tjunc = comboCommRefTempSource.Active == 1;
            // Uses the same rule as RefTempSettingChanged: selecting index 1 in the reference
            // temperature combo greys both Tbase source combos. Running it here makes the opening
            // state match the selection the combo holds once the settings are built, because the
            // change callback only fires on later edits.
            comboCommLowerTbaseSrc.Sensitive = !ext_tjunc;
            comboCommUpperTbaseSrc.Sensitive = !ext_tjunc;

            // Set raw ADC trigger mode state
            EnableStdModeTrigger.Sensitive = EnableRawADCheck.Active;

            // Set Vce comp
            VceCompUpperEntry.Sensitive = EnableVceCompCheck.Active;
            // Both Vce compensation bounds are editable only while the compensation check is
            // ticked. This mirrors VceCompSettingChanged for the opening state.
            VceCompLowerEntry.Sensitive = EnableVceCompCheck.Active;

            // Set analogue output states
            OutputADTestCheck.Sensitive = !DACPassthroughCheck.Active;
            // Uses the same rules as AOTestSettingChanged. DAC passthrough greys the test pattern
            // check, and either passthrough or the test pattern greys all eight output source
            // combos.
            foreach (ComboBox ao in new[] { AO1Combo, AO2Combo, AO3Combo, AO4Combo, AO5Combo, AO6Combo, AO7Combo, AO8Combo })
                ao.Sensitive = !OutputADTestCheck.Active && !DACPassthroughCheck.Active;
        }

        /// <summary>
        /// Handler shared by the DAC passthrough check and the test pattern check. For example,
        /// with passthrough ticked the test check and all eight combos are greyed, whatever the
        /// test check holds. With passthrough off and the test pattern on, the test check is
        /// editable but the combos stay greyed. With both off, everything is editable.
        /// </summary>
        private void AOTestSettingChanged()
        {
            // Grey / un-grey the button
            OutputADTestCheck.Sensitive = !DACPassthroughCheck.Active;

            // Grey / un-grey analgoue output settings
            bool sens = !OutputADTestCheck.Active && !DACPassthroughCheck.Active;

            // Each combo gets the same flag, matching the loop in the constructor. Greying a combo
            // does not change its selection, and that selection is still written on apply.
            AO1Combo.Sensitive = sens;
            AO2Combo.Sensitive = sens;
            AO3Combo.Sensitive = sens;
            AO4Combo.Sensitive = sens;
            AO5Combo.Sensitive = sens;
            AO6Combo.Sensitive = sens;
            AO7Combo.Sensitive = sens;
            AO8Combo.Sensitive = sens;

            // Validate section
            ApplyButton.Sensitive = ValidateAllSettings();
        }

        /// <summary>
        /// Handler for the reference temperature combo. Selecting index 1 greys both Tbase source
        /// combos, and any other index, including -1 for no selection, makes them editable.
        /// </summary>
        private void RefTempSettingChanged()
        {
            // Set Tbase related widget states
            bool ext_tjunc = comboCommRefTempSource.Active == 1;
            comboCommLowerTbaseSrc.Sensitive = !ext_tjunc;
            comboCommUpperTbaseSrc.Sensitive = !ext_tjunc;

            // Revalidation runs after the sensitivity update, so Apply reflects the current state
            // of the whole list.
            SettingChanged();
        }

        /// <summary>
        /// Default handler for most settings. It only recomputes whether Apply may be pressed, so a
        /// single invalid field anywhere in the list keeps Apply greyed.
        /// </summary>
        private void SettingChanged()
        {
            ApplyButton.Sensitive = ValidateAllSettings();
        }

        /// <summary>
        /// Handler for the raw ADC output check. The standard trigger mode check is editable only
        /// while raw ADC output is on. Greying it leaves its ticked state alone, and that state is
        /// still written on apply.
        /// </summary>
        private void RawADCSettingChanged()
        {
            // Grey / un-grey the trigger mode checkbox
            EnableStdModeTrigger.Sensitive = EnableRawADCheck.Active;

            // Validate everything
            ApplyButton.Sensitive = ValidateAllSettings();
        }

        /// <summary>
        /// Handler for the Vce compensation check. It greys or enables the upper and lower bound
        /// entries, then revalidates. The bound values stay in place and remain part of validation
        /// even while greyed.
        /// </summary>
        private void VceCompSettingChanged()
        {
            // Grey/un-grey the boxes
            VceCompUpperEntry.Sensitive = EnableVceCompCheck.Active;
            VceCompLowerEntry.Sensitive = EnableVceCompCheck.Active;

            ApplyButton.Sensitive = ValidateAllSettings();
        }

        /// <summary>
        /// Returns false at the first setting, in list order, whose Validate fails, and true only
        /// when every setting passes. Hidden and greyed widgets are included, so an invalid value
        /// the user cannot see still blocks Apply.
        /// </summary>
        private bool ValidateAllSettings()
        {
            foreach(TjSetting setting in _settings)
                if(!setting.Validate())
                    return false;

            return true;
        }

        /// <summary>
        /// Writes every setting back, then sends the configuration. The order is confirm, SetValue
        /// on every setting, ToFTP, closed event, rescan, destroy. A failure at any step stops the
        /// later steps.
        /// </summary>
        protected void OnApplyButtonClicked(object sender, EventArgs e)
        {
            // Modal Yes/No warning, centred on screen and tied to this window through
            // DestroyWithParent.
            var msg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Warning, ButtonsType.YesNo,
                "WARNING! This will stop any logging or calibration in progress. Are you sure?")
                {
                    WindowPosition = WindowPosition.Center
                };

            // The window is hidden while the confirmation runs and shown again when the answer is
            // not Yes or a setting fails.
            this.Visible = false;
            // Run blocks until the dialog closes, and its int result is cast to ResponseType.
            // Closing the dialog without pressing a button gives a value other than Yes.
            var response = (ResponseType)msg.Run();
            msg.Destroy();

            // Any answer but Yes leaves every setting and the device untouched and brings the
            // window back for more editing.
            if(response != ResponseType.Yes)
            {
                this.Visible = true;
                return;
            }

            // SetValue is called in list order. If one returns false, the settings before it have
            // already been processed and the ones after it have not, and ToFTP is never reached.
            foreach(TjSetting setting in _settings)
            {
                if(!setting.SetValue())
                {
                    // Logs to the console, shows an error dialog, then re-shows the window so the
                    // user can change values and try Apply again.
                    System.Console.WriteLine("Error setting parameter!");
                    var dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
                        "ERROR! There was an error processing the configuation.\nPlease contact Caldatro for support.");
                    dlg.Run();
                    dlg.Destroy();

                    this.Visible = true;
                    return;
                }
            }

            // Sends the whole configs object in one call. On failure the window is destroyed
            // before the error dialog runs, and no closed event or rescan follows, so the user
            // must reopen the setup to retry.
            if(!_configs.ToFTP())
            {
                Destroy();
                System.Console.WriteLine("Error writing config to device!");
                var dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok,
                    "An error occured whilst updating the Tj board - please try again.");
                dlg.Run();
                dlg.Destroy();

                return;
            }

            // Raised only after a successful send, with an empty payload. Cancel raises the same
            // event, so listeners cannot tell an apply from a cancel by this event alone.
            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardSetup_CLOSED, "");

            // Re scan to pick up changes to name and parameters where needed
            VELMENEX.TJEvalBoard.Instance.ReScan();

            // Destroy runs last, after the event and the rescan have completed.
            Destroy();
        }

        /// <summary>
        /// Discards edits. No SetValue or ToFTP call is made, so the configs object and the device
        /// keep their previous values, and listeners still get the same closed event as a
        /// successful apply.
        /// </summary>
        protected void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Insight.Event.RaiseEvent(Insight.Event.Values.EvalBoardSetup_CLOSED, "");
            Destroy();
        }
    }
}
