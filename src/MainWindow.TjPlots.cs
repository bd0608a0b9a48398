/*
 * Gtk event handlers connect the window's widgets to four plot views: the scatter plot with its
 * temperature scale, the scope, the IR sensor display and the long-term plot. Expose handlers
 * redraw a view in its own drawing area while it is docked. While it is popped out, they call
 * UpdateWhilstPopped instead, and the pop-out toggles create or destroy a separate window that
 * shares the same plot object. Settings widgets forward their values to the plot objects, and
 * paired min/max spins are adjusted so that min stays below max. PNG export dispatches by
 * PNGSource to a plot's ToPNG. Workspaces are saved and loaded as XML-serialized
 * VisualisationOptions, and loading then pushes each option group back into the controls.
 */
using System;
using System.IO;
using Gtk;
using Gdk;

using Insight;
using InsightConfig;
using LanviVel;
using LanviVel.IV;
using VELMENEX;
using Ionic.Zip;
using System.Runtime.Serialization.Json;

public partial class MainWindow: Gtk.Window
{
	/// <summary>
	/// Pointer movement is forwarded only while the scatter plot is docked; a popped-out scatter
	/// window receives its own input.
	/// </summary>
	protected void OnTjDrawGraphMotionNotifyEvent (object o, Gtk.MotionNotifyEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			_iv_scat.MouseLocation((int) args.Event.X, (int) args.Event.Y);
		}
	}

	/// <summary>
	/// The sender is cast directly, so this handler must only be wired to a ToggleAction; its
	/// Active state switches zoom on or off.
	/// </summary>
	protected void OnScatZoomActionToggled (object sender, System.EventArgs e)
	{
		ToggleAction act= (ToggleAction)sender;
		_iv_scat.EnableZoom(act.Active);
	}

	protected void OnTjDrawGraphButtonReleaseEvent (object o, Gtk.ButtonReleaseEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			_iv_scat.MouseReleased((int) args.Event.X, (int) args.Event.Y);
		}
	}

	/// <summary>
	/// The scatter plot is always drawn, but UpdateArea is only called once the drawing area is
	/// realised and drawable.
	/// </summary>
	protected void OnTjDrawGraphExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			_iv_scat.Draw ();
			if (TjDrawScat.IsDrawable) {
				_iv_scat.UpdateArea();
			}
		} else {
			// We need to call update regardless to detect when the window has been shut
			// by the windows manager rather than by the user pushing the revert button
			_iv_scat.UpdateWhilstPopped();
		}
	}

	protected void OnScatClearActionActivated (object sender, System.EventArgs e)
	{
		Console.WriteLine("Clearing scatter!");
		_iv_scat.Clear();
	}

	/// <summary>
	/// Sensitivities are set as a pair with Stop: while running, only Stop and PopOut are
	/// available, so a PNG can only be saved from a stopped plot.
	/// </summary>
	protected void OnScatPlayActionActivated (object sender, System.EventArgs e)
	{
		_iv_scat.Start(false);
		scatPlayAction.Sensitive = false;
		scatStopAction.Sensitive = true;
		scatSaveAction.Sensitive = false;
		scatPopOutAction.Sensitive = true;
	}

	/// <summary>
	/// The sensitivities mirror Play, turning Stop and PopOut off and Play and Save on, before the
	/// plot is paused.
	/// </summary>
	protected void OnScatStopActionActivated (object sender, System.EventArgs e)
	{
		scatPlayAction.Sensitive = true;
		scatStopAction.Sensitive = false;
		scatSaveAction.Sensitive = true;
		scatPopOutAction.Sensitive = false;
		_iv_scat.Pause(true);
	}

	/// <summary>
	/// The temperature scale shows the device temperature only when GetDeviceTemp reports success;
	/// otherwise the no-argument Draw is used.
	/// </summary>
	protected void OnTjDrawScatTempExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		if (!_iv_scat.PoppedOut) {
			double tj;
			if (_iv_scat.GetDeviceTemp(out tj)) {
				_iv_temp_scale.Draw(tj);
			} else {
				_iv_temp_scale.Draw();
			}
			_iv_temp_scale.UpdateArea();
		}
	}

	protected void OnScatSaveActionActivated (object sender, System.EventArgs e)
	{
		SaveIVPNGPlot (PNGSource.Scatter);
	}

	protected void OnScatPreferencesActionActivated (object sender, System.EventArgs e)
	{
		ScatOptionsDialog dlg = new ScatOptionsDialog (_scat_options);
		dlg.Activate ();
	}

	/// <summary>
	/// This can fire before the scope object exists, so a null scope is simply ignored.
	/// </summary>
	protected void OnTjDrawScopeExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		if (_iv_scope == null) {
			return;
		}

		if (!_iv_scope.PoppedOut) {
			if (TjDrawScope.IsDrawable ) {
				_iv_scope.Draw ();
				_iv_scope.Update ();
			}
		} else {
			// We need to call update regardless to detect when the window has been shut
			// by the windows manager rather than by the user pushing the revert button
			_iv_scope.UpdateWhilstPopped();
		}
	}

	/// <summary>
	/// Combo index 0 selects the upper device, and any other index selects the lower one.
	/// </summary>
	protected void OnIvscopeDeviceDropChanged (object sender, System.EventArgs e)
	{
		_iv_scope.SetDevice(ivscopeDeviceDrop.Active == 0 ? DevicePos.Upper : DevicePos.Lower);
	}

	/// <summary>
	/// The slider's numeric value is shown with an "ms" suffix, so 5 is displayed as "5ms" and 2.5
	/// as "2.5ms".
	/// </summary>
	protected void OnIvscopeXtimeSliderFormatValue (object o, Gtk.FormatValueArgs args)
	{
		args.RetVal = args.Value.ToString() + "ms";
	}

	protected void OnIvScopePrefsActionToggled (object sender, System.EventArgs e)
	{
		ivSettingsFrame.Visible = ivScopePrefsAction.Active;
	}

	protected void OnIvScopeEmAoutCheckToggled (object sender, System.EventArgs e)
	{
		_iv_scope.SetEmulateAnalogueOutputs(ivScopeEmAoutCheck.Active);
	}

	/// <summary>
	/// A single spin value sets a range symmetric about zero; for example, 600 gives -600 to 600.
	/// </summary>
	protected void OnIvScopeVceSpinValueChanged (object sender, System.EventArgs e)
	{
		_iv_scope.SetVceRange(-ivScopeVceSpin.Value, ivScopeVceSpin.Value);
	}

	protected void OnIvScopeISpinValueChanged (object sender, System.EventArgs e)
	{
		_iv_scope.SetIRange(-ivScopeISpin.Value, ivScopeISpin.Value);
	}

	protected void OnIvScopeTimeSpinValueChanged (object sender, System.EventArgs e)
	{
		_iv_scope.SetXScalePerDivMs(ivScopeTimeSpin.Value);
	}

	/// <summary>
	/// The minimum is pushed just below the maximum when they would meet or cross. For example,
	/// with max 100, entering min 100 gives min 99. Setting Value re-enters this handler once,
	/// where the condition no longer holds.
	/// </summary>
	protected void OnIvScopeTMinSpinValueChanged (object sender, System.EventArgs e)
	{
		if (ivScopeTMinSpin.Value >= ivScopeTMaxSpin.Value) {
			ivScopeTMinSpin.Value = ivScopeTMaxSpin.Value - 1;
		}
		_iv_scope.SetTRange(ivScopeTMinSpin.Value, ivScopeTMaxSpin.Value);
	}

	/// <summary>
	/// This is the mirror of the minimum handler. With min 20, entering max 15 raises max to 21.
	/// </summary>
	protected void OnIvScopeTMaxSpinValueChanged (object sender, System.EventArgs e)
	{
		if (ivScopeTMaxSpin.Value <= ivScopeTMinSpin.Value) {
			ivScopeTMaxSpin.Value = ivScopeTMinSpin.Value + 1;
		}
		_iv_scope.SetTRange(ivScopeTMinSpin.Value, ivScopeTMaxSpin.Value);
	}

	/// <summary>
	/// In both branches, trigger source index 0 means Vce and any other index means I, and edge
	/// index 0 means rising and any other index means falling; the current level spin value is
	/// resent with the new edge.
	/// </summary>
	protected void OnIvscopeTrigEdgeDropChanged (object sender, System.EventArgs e)
	{
		if (ivscopeTrigSrcDrop.Active == 0) {
			_iv_scope.SetTrigger(TriggerSource.Vce, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
			
		} else {
			_iv_scope.SetTrigger(TriggerSource.I, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
		}
	}

	/// <summary>
	/// The level typed in is stored in the field for whichever source is currently selected, so
	/// each source remembers its own level when the source combo switches.
	/// </summary>
	protected void OnIvScopeTrigLevSpinValueChanged (object sender, System.EventArgs e)
	{
		Console.Out.WriteLine("spin value changed!");

		if (ivscopeTrigSrcDrop.Active == 0) {
			// we are preseving a separate trigger level for Vce and I, so make
			// a note of the voltage level for next time
			_iv_scope_vce_trig_level = ivScopeTrigLevSpin.Value;
			_iv_scope.SetTrigger(TriggerSource.Vce, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
			
		} else {
			// The I trigger level
			_iv_scope_i_trig_level = ivScopeTrigLevSpin.Value;
			_iv_scope.SetTrigger(TriggerSource.I, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
		}
	}

	/// <summary>
	/// Switching source swaps the spin's range, precision and step and restores that source's
	/// remembered level before sending the trigger.
	/// </summary>
	protected void OnIvscopeTrigSrcDropChanged (object sender, System.EventArgs e)
	{
		if (ivscopeTrigSrcDrop.Active == 0) {
			ivScopeTrigLevSpin.ValueChanged -= new EventHandler (this.OnIvScopeTrigLevSpinValueChanged);
			ivScopeTrigLevSpin.SetRange(-10.0, 10.0);
			ivScopeTrigLevSpin.Value = _iv_scope_vce_trig_level;
			ivScopeTrigLevSpin.Digits = 1;
			ivScopeTrigLevSpin.Adjustment.StepIncrement = 0.1;
			ivScopeTrigLevSpin.ValueChanged += new EventHandler(OnIvScopeTrigLevSpinValueChanged);
			trigLevLabel.Text = "Volts";
			_iv_scope.SetTrigger(TriggerSource.Vce, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
			
		} else {
			ivScopeTrigLevSpin.ValueChanged -= new EventHandler (this.OnIvScopeTrigLevSpinValueChanged);
			ivScopeTrigLevSpin.SetRange(-20000.0, 20000.0);
			ivScopeTrigLevSpin.Value = _iv_scope_i_trig_level;
			ivScopeTrigLevSpin.Digits = 0;
			ivScopeTrigLevSpin.Adjustment.StepIncrement = 10.0;
			ivScopeTrigLevSpin.ValueChanged += new EventHandler(OnIvScopeTrigLevSpinValueChanged);
			trigLevLabel.Text = "Amps";
			_iv_scope.SetTrigger(TriggerSource.I, ivScopeTrigLevSpin.Value, 
			                     ivscopeTrigEdgeDrop.Active == 0 ? TriggerDetect.EdgeType.Rising : TriggerDetect.EdgeType.Falling);
		}
	}

	protected void OnIvscopeTjSrcDropChanged (object sender, System.EventArgs e)
	{
		// the order of entries in the tj source combo box is given by the ScopeTempSource enum
		_iv_scope.SetTSource((ScopeTempSource) ivscopeTjSrcDrop.Active);
	}

	/// <summary>
	/// Turning auto trigger on starts and clears the scope first, so the running trace begins
	/// empty.
	/// </summary>
	protected void OnIvScopeTrigActionToggled (object sender, System.EventArgs e)
	{
		if (ivScopeTrigAction.Active) {
			_iv_scope.Start();
			_iv_scope.Clear();
		}

		_iv_scope.AutoTrigger(ivScopeTrigAction.Active);
		// While auto trigger runs, single shot and PNG export are unavailable and only pop-out is
		// offered; turning it off reverses all three.
		ivScopeSSAction.Sensitive = !ivScopeTrigAction.Active;
		ivScopeSaveToPNG.Sensitive = !ivScopeTrigAction.Active;
		scopePopOutAction.Sensitive  = ivScopeTrigAction.Active;
	}

	protected void OnIvScopeSSActionActivated (object sender, System.EventArgs e)
	{
		// if the scope is not currently running, start it running
		_iv_scope.Start();
		// PNG export is disabled here and is not re-enabled by this handler.
		_iv_scope.SingleShot();
		ivScopeSaveToPNG.Sensitive = false;
	}

	protected void OnIvScopeSaveToPNGActivated (object sender, System.EventArgs e)
	{
		SaveIVPNGPlot (PNGSource.Scope);
	}

	/// <summary>
	/// This asks for a file name, forces a .png extension, and calls the ToPNG of the plot chosen
	/// by source. Both arrays are indexed by (int)source, so PNGSource must map Scatter, Scope and
	/// LongTerm to 0, 1 and 2.
	/// </summary>
	private void SaveIVPNGPlot(PNGSource source)
	{
		string[] titles = new string[] {
			"scatter plot",
			"scope plot",
			"long-term plot"
		};
		// so that this is ordered by PNGSource enum item
		Func<string, bool>[] pngfuncs = new Func<string, bool>[] {
			_iv_scat.ToPNG,
			_iv_scope.ToPNG,
			_iv_longterm.ToPNG
		};
		
		string fname = Files.GetSaveFileNameSelector("Enter the filename to save the " + titles[(int)source] + " to",
		                                                                   Files.MakePngFileFilter());
		if (fname != null) {
			// The extension comparison is case-sensitive, so "trace.PNG" becomes "trace.png" and
			// "trace" becomes "trace.png".
			if (System.IO.Path.GetExtension(fname) != ".png") {
				fname = System.IO.Path.ChangeExtension(fname, ".png");
			}
			try {
				// A text writer is opened on the path first, so a location that cannot be written
				// raises UnauthorizedAccessException here, before any plot rendering starts.
				using (TextWriter tw = new StreamWriter(fname)) {
					tw.Write("test");
					tw.Close();
				}

				pngfuncs[(int)source].Invoke(fname);

			} catch (FileAccessException fae) {
				InfoLabel.Text = "Save to png file failed";
				MessageDialog md = new MessageDialog(this, 
				                                     DialogFlags.DestroyWithParent,
				                                     MessageType.Error, 
				                                     ButtonsType.Ok, 
				                                     "The file " + fname + " could not be written. The error was:\n" + fae.Message); 
				md.Run ();
				md.Destroy();
			} catch (System.UnauthorizedAccessException uae) {
				InfoLabel.Text = "Save to png file failed";
				MessageDialog md = new MessageDialog(this, 
				                                     DialogFlags.DestroyWithParent,
				                                     MessageType.Error, 
				                                     ButtonsType.Ok, 
				                                     "The file " + fname + " could not be written. The error was:\n" + uae.Message); 
				md.Run ();
				md.Destroy();
			}
		}
	}

	/// <summary>
	/// The IR display is drawn and updated on every expose, with no popped-out or drawable check.
	/// </summary>
	protected void OnTjDrawIRExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		_iv_irdisplay.Draw();
		_iv_irdisplay.Update();
	}

	protected void OnIvirPrefsActivated (object sender, System.EventArgs e)
	{
		IROptionsDialog dlg = new IROptionsDialog (_ir_sensor_options, _iv_irdisplay);
		dlg.Activate ();
	}

	/// <summary>
	/// When popped out, a new window takes the same scatter and temperature-scale objects. The
	/// inline temperature area is hidden, and the window shows its own temperature scale unless the
	/// overview is displayed.
	/// </summary>
	protected void OnScatPopOutActionToggled (object sender, System.EventArgs e)
	{
		if (scatPopOutAction.Active) {
			_popped_out_scat_window = new PopOutTjScatWindow(_iv_scat, _iv_temp_scale);
			_popped_out_scat_window.Activate ();
			_popped_out_scat_window.Show ();
			_popped_out_scat_window.AcceptFocus = true;
			_popped_out_scat_window.HasFocus = true;
			_popped_out_scat_window.Sensitive = true;
			_popped_out_scat_window.ShowTemp (!_iv_scat.DisplayingOverview());
			tjDrawScatTemp.Visible = false;
		} else {
			// Popping in restores both objects to the main window before the pop-out window is
			// destroyed. The reference is cleared so the next toggle builds a fresh window.
			_iv_scat.PopIn();
			_iv_temp_scale.PopIn();
			tjDrawScatTemp.Visible = _iv_scat.DisplayingOverview() ? false : true;
			if (_popped_out_scat_window != null) {
				_popped_out_scat_window.Destroy();
				_popped_out_scat_window = null;
			}
		}
	}

	/// <summary>
	/// This follows the same pattern as the scatter pop-out, with no temperature scale: one window
	/// per pop-out, which is destroyed and nulled on pop-in.
	/// </summary>
	protected void OnScopePopOutActionToggled (object sender, System.EventArgs e)
	{
		if (scopePopOutAction.Active) {
			_popped_out_scope_window = new PopOutTjScopeWindow(_iv_scope);
			_popped_out_scope_window.Activate ();
			_popped_out_scope_window.Show ();
			_popped_out_scope_window.AcceptFocus = true;
			_popped_out_scope_window.HasFocus = true;
			_popped_out_scope_window.Sensitive = true;
		} else {
			_iv_scope.PopIn();
			if (_popped_out_scope_window != null) {
				_popped_out_scope_window.Destroy();
				_popped_out_scope_window = null;
			}
		}
	}

	protected void OnIRPopOutActionToggled (object sender, System.EventArgs e)
	{
		if (IRPopOutAction.Active) {
			_popped_out_irsensor_window = new PopOutIRSensorWindow(_iv_irdisplay);
			_popped_out_irsensor_window.Activate ();
			_popped_out_irsensor_window.Show ();
			_popped_out_irsensor_window.AcceptFocus = true;
			_popped_out_irsensor_window.HasFocus = true;
			_popped_out_irsensor_window.Sensitive = true;
		} else {
			_iv_irdisplay.PopIn();
			if (_popped_out_irsensor_window != null) {
				_popped_out_irsensor_window.Destroy();
				_popped_out_irsensor_window = null;
			}
		}
	}

	protected void OnLtPopOutActionToggled (object sender, System.EventArgs e)
	{
		if (ltPopOutAction.Active) {
			_popped_out_lt_window = new PopOutTjLTWindow(_iv_longterm);
			_popped_out_lt_window.Activate ();
			_popped_out_lt_window.Show ();
			_popped_out_lt_window.AcceptFocus = true;
			_popped_out_lt_window.HasFocus = true;
			_popped_out_lt_window.Sensitive = true;
		} else {
			_iv_longterm.PopIn();
			if (_popped_out_lt_window != null) {
				_popped_out_lt_window.Destroy();
				_popped_out_lt_window = null;
			}
		}
	}


	protected void OnTjDrawLTExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		if (!_iv_longterm.PoppedOut) {
			if (TjDrawLT.IsDrawable) {
				_iv_longterm.Draw();
				_iv_longterm.Update();
			}
		} else {
			// We need to call update regardless to detect when the window has been shut
			// by the windows manager rather than by the user pushing the revert button
			_iv_longterm.UpdateWhilstPopped();
		}
	}

	/// <summary>
	/// This paints a legend swatch for one long-term series. With a colour, the swatch is a black
	/// background with a 2-pixel horizontal line across the middle in the series colour; with null,
	/// it is a plain light-grey fill. The middle uses integer division, so a height of 15 puts the
	/// line at y = 7.
	/// </summary>
	private void DrawLTDevice(DrawingArea da, LanviVel.IV.Colour colour)
	{
		Cairo.Context cr = Gdk.CairoHelper.Create (da.GdkWindow);
		if (colour != null) {
			cr.SetSourceRGB(0.0, 0.0, 0.0);
			cr.Paint ();
			cr.SetSourceRGB(colour.R, colour.G, colour.B);
			cr.LineWidth = 2;
			cr.MoveTo(0.0, da.Allocation.Height / 2);
			cr.LineTo(da.Allocation.Width, da.Allocation.Height / 2);
			cr.Stroke ();
		} else {
			cr.SetSourceRGB(0.8, 0.8, 0.8);
			cr.Paint ();
		}
		// The Cairo context is created on every call, so it is disposed here at the end of each
		// draw.
		cr.Dispose();
	}

	protected void OnLtUpperIDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltUpperIDraw, _iv_longterm.GetColour(LongTermItems.UpperI));
	}
	
	protected void OnLtUpperTjiEstDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltUpperTjiEstDraw, _iv_longterm.GetColour(LongTermItems.UpperTjiEst));
	}

	protected void OnLtUpperTjiActDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		// Series that rely on IR logging get null, and so a grey swatch, whenever IR logging is
		// off on the board.
		DrawLTDevice(ltUpperTjiActDraw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.UpperTjiAct) : null);
	}

	protected void OnLtUpperTjdEstDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltUpperTjdEstDraw, _iv_longterm.GetColour(LongTermItems.UpperTjdEst));
	}

	protected void OnLtUpperTjdActDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltUpperTjdActDraw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.UpperTjdAct) : null);
	}

	protected void OnLtLowerIDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltLowerIDraw, _iv_longterm.GetColour(LongTermItems.LowerI));
	}
	
	protected void OnLtLowerTjiEstDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltLowerTjiEstDraw, _iv_longterm.GetColour(LongTermItems.LowerTjiEst));
	}

	protected void OnLtLowerTjiActDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltLowerTjiActDraw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.LowerTjiAct) : null);
	}

	protected void OnLtLowerTjdEstDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltLowerTjdEstDraw, _iv_longterm.GetColour(LongTermItems.LowerTjdEst));
	}

	protected void OnLtLowerTjdActDrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltLowerTjdActDraw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.LowerTjdAct) : null);
	}

	protected void OnLtNTC1DrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltNTC1Draw, _iv_longterm.GetColour(LongTermItems.Tref1));
	}

	protected void OnLtNTC2DrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltNTC2Draw, _iv_longterm.GetColour(LongTermItems.Tref2));
	}

	protected void OnLtNTC3DrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltNTC3Draw, _iv_longterm.GetColour(LongTermItems.Tref3));
	}

	protected void OnLtIRTherm1DrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltIRTherm1Draw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.IRTherm1) : null);
	}

	protected void OnLtIRTherm2DrawExposeEvent (object o, Gtk.ExposeEventArgs args)
	{
		DrawLTDevice(ltIRTherm2Draw, TJEvalBoard.Instance.IRLoggingEnabled ? 
		             _iv_longterm.GetColour(LongTermItems.IRTherm2) : null);
	}

	protected void OnLtUpperICheckToggled (object sender, System.EventArgs e)
	{
		// Each check-box handler writes its Active state into the long-term options, to Upper, to
		// Lower or to the top-level reference and IR flags. The `as` cast means each handler must
		// only be attached to a CheckButton.
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Upper.DrawI = btn.Active;
	}

	protected void OnLtUpperTjiEstCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Upper.DrawTjiEst = btn.Active;
	}

	protected void OnLtUpperTjiActCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Upper.DrawTjiAct = btn.Active;
	}

	protected void OnLtUpperTjdEstCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Upper.DrawTjdEst = btn.Active;
	}

	protected void OnLtUpperTjdActCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Upper.DrawTjdAct = btn.Active;
	}

	protected void OnLtLowerICheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Lower.DrawI = btn.Active;
	}

	protected void OnLtLowerTjiEstCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Lower.DrawTjiEst = btn.Active;
	}

	protected void OnLtLowerTjiActCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Lower.DrawTjiAct = btn.Active;
	}

	protected void OnLtLowerTjdEstCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Lower.DrawTjdEst = btn.Active;
	}

	protected void OnLtLowerTjdActCheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.Lower.DrawTjdAct = btn.Active;
	}

	protected void OnLtNTC1CheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.DrawTref1 = btn.Active;
	}

	protected void OnLtNTC2CheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.DrawTref2 = btn.Active;
	}

	protected void OnLtNTC3CheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.DrawTref3 = btn.Active;
	}

	protected void OnLtIRTherm1CheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.DrawIRTherm1 = btn.Active;
	}

	protected void OnLtIRTherm2CheckToggled (object sender, System.EventArgs e)
	{
		CheckButton btn = sender as CheckButton;
		_iv_longterm.Options.DrawIRTherm2 = btn.Active;
	}


	/// <summary>
	/// The scale is snapped to whole minutes by rounding; for example, 2.6 becomes 3. Writing the
	/// rounded value back re-fires this handler once with a value that no longer changes. The label
	/// pluralises only above 1, giving "1 minute" and "3 minutes".
	/// </summary>
	protected void OnLtRangeScaleValueChanged (object sender, System.EventArgs e)
	{
		int val = (int) (ltRangeScale.Value + 0.5);
		ltRangeScale.Value = val;
		ltRangeLabel.LabelProp = val.ToString() + " minute" + (val > 1 ? "s" : "");
		_iv_longterm.XScaleMins = val;
	}

	/// <summary>
	/// Both radio handlers derive the mode from the RMS button alone, so whichever button's toggle
	/// fires, the result is RMS when it is active and MaxPositive otherwise.
	/// </summary>
	protected void OnLtIRadioPeakToggled (object sender, System.EventArgs e)
	{
		_iv_longterm.IMode = ltIRadioRMS.Active ? IModeValues.RMS : IModeValues.MaxPositive;
		Console.WriteLine("peak: RMS is " + (ltIRadioRMS.Active ? "Active!" : "Inactive"));
	}

	protected void OnLtIRadioRMSToggled (object sender, System.EventArgs e)
	{
		_iv_longterm.IMode = ltIRadioRMS.Active ? IModeValues.RMS : IModeValues.MaxPositive;
		Console.WriteLine("rms: RMS is " + (ltIRadioRMS.Active ? "Active!" : "Inactive"));
	}

	protected void OnIvLTPrefsActionToggled (object sender, System.EventArgs e)
	{
		ivLTSettingsFrame.Visible = ivLTPrefsAction.Active;
	}

	protected void OnIvLTSaveToPNGActivated (object sender, System.EventArgs e)
	{
		SaveIVPNGPlot (PNGSource.LongTerm);
	}

	protected void OnLtShowLegendCheckToggled (object sender, System.EventArgs e)
	{
		_iv_longterm.Options.DrawLegend = ltShowLegendCheck.Active;

	}

	/// <summary>
	/// Lowering the maximum pushes the minimum down. For example, with min 50, setting max to 40
	/// makes min 39. The range is then sent with both values.
	/// </summary>
	protected void OnIvLTTMaxSpinValueChanged (object sender, System.EventArgs e)
	{
		if (ivLTTMinSpin.Value >= ivLTTMaxSpin.Value) {
			ivLTTMinSpin.Value = ivLTTMaxSpin.Value - 1;
		}
		_iv_longterm.SetTRange(ivLTTMinSpin.Value, ivLTTMaxSpin.Value);
	}

	/// <summary>
	/// Raising the minimum pushes the maximum up, so min 45 with max 40 gives max 46.
	/// </summary>
	protected void OnIvLTTMinSpinValueChanged (object sender, System.EventArgs e)
	{
		if (ivLTTMaxSpin.Value <= ivLTTMinSpin.Value) {
			ivLTTMaxSpin.Value = ivLTTMinSpin.Value + 1;
		}
		_iv_longterm.SetTRange(ivLTTMinSpin.Value, ivLTTMaxSpin.Value);
	}

	/// <summary>
	/// A modal Yes/No dialog guards the request. Any response other than Yes, including closing the
	/// dialog, returns without contacting the board.
	/// </summary>
	protected void OnCaltrigButtonPressed (object sender, System.EventArgs e)
	{
		MessageDialog md = new MessageDialog(this, 
		DialogFlags.DestroyWithParent,
		                                     MessageType.Warning, 
		                                     ButtonsType.YesNo, 
		                                     "WARNING! When complete, this will erase any previously saved calibration on this board\n\nAre you sure you want to trigger a calibration?"); 
		
		ResponseType resp = (ResponseType) md.Run ();
		
		md.Destroy();
		if (resp != ResponseType.Yes) {
			return;
		}
		calInfoLabel.LabelProp = "Requesting calibration...";
		calProgress.Text = "";
		// The button is disabled once the request is sent, so this handler cannot send another
		// one.
		caltrigButton.Sensitive = false;
		TJEvalBoard.Instance.TriggerModelCalRequest();
	}

	protected void OnSaveActionActivated (object sender, System.EventArgs e)
	{
		SaveWorkspace();
	}

	/// <summary>
	/// This forces a .wsp extension and writes the whole _vis_options object as XML. The progress
	/// bar is reset to 0 at the start and set to 1 at the end, whether or not a file was chosen.
	/// </summary>
	private bool SaveWorkspace()
	{
		SetInfoProgressBar(0.0);
		InfoLabel.Text = "";
		
		bool saved = false;
		PIAdapter.Instance.UserActiveOnGUI();

		string fname = Files.GetSaveFileNameSelector("Enter the filename for the workspace",
		                                                                   Files.MakeWspFileFilter());
		if (fname != null) {
			// Any other or missing extension is replaced, so "bench.txt" and "bench" both become
			// "bench.wsp".
			if (System.IO.Path.GetExtension(fname) != ".wsp") {
				fname = System.IO.Path.ChangeExtension(fname, ".wsp");
			}
			
			try {
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(VisualisationOptions));
				using (System.IO.TextWriter tw = new System.IO.StreamWriter(fname)) {
					xs.Serialize(tw, _vis_options);
					tw.Close();
				}
				saved = true;
			} catch (Exception fae) when (fae is IOException || fae is UnauthorizedAccessException) {
				InfoLabel.Text = "Save workspace failed";
				MessageDialog md = new MessageDialog(this, 
				                                     DialogFlags.DestroyWithParent,
				                                     MessageType.Error, 
				                                     ButtonsType.Ok, 
				                                     "The file " + fname + " could not be written. The error was:\n" + fae.Message); 
				md.Run ();
				md.Destroy();
				saved = false;
				
			}
			
			if (saved) {
				InfoLabel.Text = "Worksapce written to file" + System.IO.Path.GetFileName(fname);
			}
		}
		SetInfoProgressBar(1.0);
		
		// This returns true only when serialization finished without a file error.
		return saved;
	}

	protected void OnOpenAction1Activated (object sender, System.EventArgs e)
	{
		Console.WriteLine("Load workspace!");
		LoadWorkspace();
	}

	/// <summary>
	/// This deserializes a VisualisationOptions from XML and applies its scope, long-term, IR
	/// sensor and scatter groups to the controls in that order. Unlike saving, the chosen file's
	/// extension is not enforced.
	/// </summary>
	private bool LoadWorkspace()
	{
		bool loaded = false;
		VisualisationOptions vis_opts;
		
		SetInfoProgressBar(0.0);
		InfoLabel.Text = "";

		Insight.PIAdapter.Instance.UserActiveOnGUI();
		string fname = Files.GetOpenFileNameSelector("Choose the workspace file to open",
		                                                                   Files.MakeWspFileFilter());
		if (fname != null) {
			// A single catch covers reading, parsing and all four control updates, so a failure in
			// any of them shows the same error dialog and leaves the progress bar as it was.
			try {
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(VisualisationOptions));
				using (System.IO.TextReader tr = new System.IO.StreamReader(fname)) {
					vis_opts = (VisualisationOptions)xs.Deserialize(tr);
					tr.Close();
				}
				loaded = true;

				
				SetIVScopeControls(vis_opts.ScopeOptions);
				SetLTControls(vis_opts.LTOptions);
				SetIRSensorControls(vis_opts.IRSensorOptions);
				SetScatPlotControls(vis_opts.ScatterOptions);

				SetInfoProgressBar(1.0);

			} catch (Exception e) {
				InfoLabel.Text = "Unable to load workaspace";
				MessageDialog md = new MessageDialog(this, 
				                                     DialogFlags.DestroyWithParent,
				                                     MessageType.Error, 
				                                     ButtonsType.Ok, 
				                                     "The file " + fname + " could not be opened. The error was:\n" + e.Message); 
				md.Run ();
				md.Destroy();
			}
		}

		return loaded;
	}
}
