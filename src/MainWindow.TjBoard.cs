/*
 * Copies option messages received from the board into GTK widgets and cached fields, and handles
 * the menu and button actions that talk to the shared TJEvalBoard instance. The setter methods
 * fill option holders or widgets; the scatter setter then calls ScatOptionsUpdated, which rebuilds
 * the persistence values and pushes them to the scatter plot and temperature scale. Calibration
 * erase requests are sent only after a Yes in a modal warning. The board setup and Vce
 * compensation windows open only after connection or configuration checks pass; otherwise an error
 * or info dialog is shown.
 */
using System;
using Gtk;
using GLib;
using Gdk;
using Cairo;
using Pango;
using Google.Protobuf;
using InsightConfig;


public partial class MainWindow : Gtk.Window {
   private void SetLTControls(LanviVel.IV.LongTermOptions options) {
      _iv_longterm.Options.Set(options);
      InitGUILongTerm();
   }

   private void SetIRSensorControls(LanviVel.IV.IRSensorOptions options) {
      _ir_sensor_options.TRange.Set(options.TRange);
   }

   private void SetIVScopeControls(LanviVel.IV.ScopeOptions options)
   {
      // Index 0 means the Upper device; any other device value selects index 1.
      ivscopeDeviceDrop.Active     = (options.Device == LanviVel.IV.DevicePos.Upper ? 0 : 1);
      ivScopeTimeSpin.Value        = options.TimePerDivMs;
      ivScopeVceSpin.Value         = options.VceRange.Max;
      ivScopeISpin.Value           = options.IRange.Max;
      ivScopeTMaxSpin.Value        = options.TRange.Max;
      ivScopeTMinSpin.Value        = options.TRange.Min;
      // Both trigger levels are cached, but the spin button shows only the one matching the
      // trigger source; with source I, for example, it shows ITrigLevel.
      _iv_scope_vce_trig_level     = options.VceTrigLevel;
      _iv_scope_i_trig_level       = options.ITrigLevel;
      // Rising maps to index 0; every other edge type maps to index 1.
      ivscopeTrigEdgeDrop.Active   = (options.TrigEdge == LanviVel.IV.TriggerDetect.EdgeType.Rising ? 0 : 1);
      ivscopeTrigSrcDrop.Active    = (options.TrigSource == LanviVel.IV.TriggerSource.Vce ? 0 : 1);
      ivScopeTrigLevSpin.Value     = (options.TrigSource == LanviVel.IV.TriggerSource.Vce ? _iv_scope_vce_trig_level : _iv_scope_i_trig_level);
      ivscopeTjSrcDrop.Active      = (options.TSource == LanviVel.IV.ScopeTempSource.Estimate ? 0 : 1);
      ivScopeEmAoutCheck.Active    = options.EmulateAouts;
   }

   private void SetScatPlotControls(LanviVel.IV.ScatOptions options) 
   {
   _scat_i_range = options.PlotOptions.RangeI.Max;
   _scat_options.Set(options);
      ScatOptionsUpdated();
   }
   private void ScatOptionsUpdated()
   {
      // Persist values are rebuilt from the current options on every call, so this must run after
      // _scat_options has been changed.
      _scat_persist = new ScatPersistValues(_scat_options.Persist);
      Console.WriteLine("scat options i range: " + _scat_options.PlotOptions.RangeI.Min.ToString() + ", " + _scat_options.PlotOptions.RangeI.Max.ToString());
      // Long-term and short-term alpha are each passed with their own interval.
      _iv_scat.SetAlpha(_scat_persist.LtAlpha, _scat_persist.LtAlphaInterval, _scat_persist.StAlpha, _scat_persist.StAlphaInterval);
      _iv_temp_scale.Redraw();
   }
   /////////////////////////////*******************************************/////////////////////////////
   protected void OnCalfacButtonPressed(object sender, EventArgs e)
   {
      MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Warning, ButtonsType.YesNo, "WARNING! This will erase the saved calibration on this board\n\nAre you sure?");
      // Run blocks until the user answers; closing the dialog gives a response other than Yes,
      // which cancels the request.
      ResponseType result = (ResponseType)dlg.Run();
      dlg.Destroy();
      if (result != ResponseType.Yes) return;
      // The request is sent only after the dialog has been destroyed and Yes was chosen.
      VELMENEX.TJEvalBoard.Instance.FactoryModelCalRequest();
   }

   protected void OnCalbootButtonPressed(object sender, EventArgs e)
   {
      MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Warning, ButtonsType.YesNo, "WARNING! This will erase any calibration that has been saved since the board has been powered.\n\nAre you sure?");
      ResponseType result = (ResponseType)dlg.Run();
      dlg.Destroy();
      // As above, any answer but Yes leaves the board calibration untouched.
      if (result != ResponseType.Yes) return;
      VELMENEX.TJEvalBoard.Instance.BootModelCalRequest();
   }

   /////////////////////////////*******************************************/////////////////////////////
   protected void OnTjpropertiesActionActivated(object sender, EventArgs e)
   {
      // The setup dialog is built from the board's configs, so it is offered only while a board is
      // connected.
      if (VELMENEX.TJEvalBoard.Instance.IsConnected())
      {
         try
         {
            // The constructor can throw on bad configuration data, which the catch reports to the
            // user.
            _tj_board_setup_dialog = new TjBoardSetup(VELMENEX.TJEvalBoard.Instance.Configs, _caldatro_user);
            _tj_board_setup_dialog.Modal = true;
            _tj_board_setup_dialog.KeepAbove = true;
            _tj_board_setup_dialog.Activate();
         }
         catch (Exception ex)
         {
            // Any dialog held in the field is destroyed before the error is shown, along with the
            // exception message.
            if (_tj_board_setup_dialog != null) _tj_board_setup_dialog.Destroy();

            MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, "There is a problem with the configuration files on the USB drive.\n" + ex.Message);
            dlg.Run();
            dlg.Destroy();
            return;
         }
      }
      else
      {
         MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, "There is no Tj board connected!");
         dlg.Run();
         dlg.Destroy();
      }
   }

   protected void OnVcecompActionActivated(object sender, EventArgs e)
   {
      // A new window is created only while the field is null, so repeated activations do not open
      // duplicates.
      if (_vce_comp_window == null)
      {
         VELMENEX.Config programmable_logic;
         if (VELMENEX.TJEvalBoard.Instance.Configs.GetConfig("Programmable Logic", out programmable_logic))
         {
            // check that it is enabled!
            VELMENEX.ConfigParam enable_comp = programmable_logic.GetParam("Enable Vce Compensation");
            if (enable_comp != null)
            {
               // The parameter's text value must equal exactly "Enabled"; any other value shows
               // the info dialog.
               if (enable_comp.ValueAsString() == "Enabled")
               {
                  // configure the form
                  _vce_comp_window = new VceCompWindow(VELMENEX.TJEvalBoard.Instance.Configs);
                  _vce_comp_window.KeepAbove = false;
                  _vce_comp_window.Activate();
               }
               else
               {
                  MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Info, ButtonsType.Ok, "Vce compensation is not enabled, please enable in Tj Board Setup.");
                  dlg.Run();
                  dlg.Destroy();
               }
            }
            else
            {
               // A missing parameter and a missing "Programmable Logic" config both lead to this
               // same generic error.
               MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, "Sorry, an internal error occured.");
               dlg.Run();
               dlg.Destroy();
            }
         }
         else
         {
            MessageDialog dlg = new MessageDialog(this, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, "Sorry, an internal error occured.");
            dlg.Run();
            dlg.Destroy();
         }
      }
   }

   /////////////////////////////*******************************************/////////////////////////////
   protected void OnMarklogActionActivated(object sender, EventArgs e)
   {
      VELMENEX.TJEvalBoard.Instance.MarkLogfileRequest();
   }

   /// <summary>
   /// The handler is empty, so expose events on this view get no custom drawing here.
   /// </summary>
   protected void OnAboutTVExposeEvent(object o, ExposeEventArgs args)
   {   
   }
}
