/*
 * Shows a gate drive's configuration parameters in an editable Name/Value/Min/Max grid and copies
 * edited values back into a configuration. TreeModelFromCfg builds a list store whose rows hold a
 * ConfigParameter, its value as text, a combo source object and a combo box, in ListStoreIndices
 * order. Populate attaches renderers whose data functions draw each row from that store and builds
 * the combo boxes. Rows whose Value text differs from the stored parameter's Value count as
 * changed: they turn red, get a tooltip and make IsChanged true. Edits are recorded through a
 * Changes object, and rows are matched to parameters by Description.
 */
using System;
using System.Collections.Generic;
using Insight;
using System.Linq;

namespace LanviVel.GUI
{
    public static class CfgTreeView
    {
        /// <summary>
        /// Column layout of the list store built by TreeModelFromCfg. The store's column types and
        /// the values it appends follow this order, so keep it if columns are added.
        /// </summary>
        public enum ListStoreIndices
        {
            ConfigParam = 0,
            Value = 1,
            ComboObject = 2,
            ComboBox = 3
        }
        
        /// <summary>
        /// Unlike BasicTreeView.Clear, this also detaches the model, so tv.Model is null until
        /// Populate runs; IsChanged then returns false.
        /// </summary>
        public static void Clear(Gtk.TreeView tv)
        {
            foreach (Gtk.TreeViewColumn col in tv.Columns)
            {
                tv.RemoveColumn(col);
            }
            tv.Model = null;
        }

        /// <summary>
        /// Expects a model built by TreeModelFromCfg. The Value column packs four renderers:
        /// editable text, combo, drop-down arrow image and units text. The data functions hide the
        /// text and units renderers on combo rows. They show the arrow only on combo rows and hide
        /// the combo renderer on rows whose type is the enum's default value.
        /// </summary>
        public static void Populate(Gtk.TreeView tv, Gtk.TreeModel model, Changes _changes, Gtk.EditingStartedHandler edit_start_hndlr, EventHandler edit_end_hndlr)
        {
            Clear(tv);
            tv.EnableGridLines = Gtk.TreeViewGridLines.Both;
            Gtk.TreeViewColumn nameColumn = new Gtk.TreeViewColumn();
            Gtk.TreeViewColumn valColumn = new Gtk.TreeViewColumn();
            Gtk.TreeViewColumn minColumn = new Gtk.TreeViewColumn();
            Gtk.TreeViewColumn maxColumn = new Gtk.TreeViewColumn();
            nameColumn.Title = "Name";
            valColumn.Title = "Value";
            minColumn.Title = "Min";
            maxColumn.Title = "Max";

            tv.AppendColumn(nameColumn);
            tv.AppendColumn(valColumn);
            tv.AppendColumn(minColumn);
            tv.AppendColumn(maxColumn);

            tv.Model = model;

            /*** Renderer for name column ***/
            Gtk.CellRendererText nrenderer = new Gtk.CellRendererText();
            nameColumn.PackStart(nrenderer, true);
            nameColumn.SetCellDataFunc(nrenderer, RenderDescr);
            nameColumn.Reorderable = false;

            /*** Renderer for min value ***/
            Gtk.CellRendererText minrenderer = new Gtk.CellRendererText();
            minColumn.PackStart(minrenderer, true);
            minColumn.SetCellDataFunc(minrenderer, RenderMin);
            minColumn.Reorderable = true;

            /*** Renderer for value (editable) ***/
            Gtk.CellRendererText vrenderer = new Gtk.CellRendererText();
            vrenderer.Xalign = 1;
            vrenderer.Editable = true;
            // Handlers run in the order added, so ValueEdited records the change before the
            // caller's end handler runs; that handler also receives EditingCanceled.
            vrenderer.Edited += (sender, e) => ValueEdited(sender, e, tv, _changes);
            vrenderer.Edited += (sender, e) => edit_end_hndlr(sender, e);
            vrenderer.EditingStarted += edit_start_hndlr;
            vrenderer.EditingCanceled += edit_end_hndlr;
            valColumn.PackStart(vrenderer, false);
            valColumn.SetCellDataFunc(vrenderer, RenderValue);
            valColumn.Reorderable = true;

            /*** Renderer for combo box ***/
            Gtk.TreeIter itr;
            // The row count bounds the walk, so an empty model skips the loop.
            model.GetIterFirst(out itr);
            for (int i = 0; i < model.IterNChildren(); i++)
            {
                // For each combo row, a store with one string column holds the ComboCfg labels in
                // Entries() order. A ComboBox over that store goes into the ComboBox column, where
                // ComboValue later reads it.
                if (((ConfigParameter)model.GetValue(itr, (int)ListStoreIndices.ConfigParam)).Type == ConfigParameter.CfgParamType.Combo)
                {
                    ComboCfg ccfg = (ComboCfg)model.GetValue(itr, (int)ListStoreIndices.ComboObject);
                    Gtk.ListStore _store = new Gtk.ListStore(typeof(string));
                    foreach (KeyValuePair<int,string> kv in ccfg.Entries())
                    {
                        _store.AppendValues(kv.Value);
                    }

                    Gtk.ComboBox _cb = new Gtk.ComboBox(_store);
                    model.SetValue(itr, (int)ListStoreIndices.ComboBox, _cb);
                }
                model.IterNext(ref itr);
            }

            Gtk.CellRendererCombo crenderer = new Gtk.CellRendererCombo();
            crenderer.Editable = true;
            crenderer.Visible = true;
            crenderer.HasEntry = false;
            // Column 0 is the only column of the per-row label stores built above.
            crenderer.TextColumn = 0;
            crenderer.IsExpander = true;
            crenderer.Edited += (sender, e) => ComboChanged(sender, e, tv, _changes);
            // COMBOSTART and COMBOSTOP bracket combo editing; ComboChanged raises COMBOSTOP itself
            // when a choice is made.
            crenderer.EditingStarted += (o, args) => { Event.RaiseEvent(Event.Values.Treeview_COMBOSTART,null); };
            crenderer.EditingCanceled += (o, args) => { Event.RaiseEvent(Event.Values.Treeview_COMBOSTOP, null); };
            valColumn.PackStart(crenderer, false);
            valColumn.SetCellDataFunc(crenderer, ComboValue);

            /*** Renderer for combo button image ***/
            Gtk.CellRendererPixbuf drop_down = new Gtk.CellRendererPixbuf();
            drop_down.Pixbuf = Gtk.Image.LoadFromResource("InsightConfig.down_arrow.png").Pixbuf;
            drop_down.Visible = true;
            valColumn.PackStart(drop_down, false);
            valColumn.SetCellDataFunc(drop_down, ComboPic);

            /*** Renderer for units ***/
            Gtk.CellRendererText urenderer = new Gtk.CellRendererText();
            urenderer.Alignment = Pango.Alignment.Left;
            urenderer.Visible = true;
            valColumn.PackStart(urenderer, false);
            valColumn.SetCellDataFunc(urenderer, RenderUnits);

            /*** Renderer for max value ***/
            Gtk.CellRendererText maxrenderer = new Gtk.CellRendererText();
            maxColumn.PackStart(maxrenderer, true);
            maxColumn.SetCellDataFunc(maxrenderer, RenderMax);
            maxColumn.Reorderable = true;

            tv.HasTooltip = true;
            tv.QueryTooltip += QueryToolTip;
        }

        /// <summary>
        /// Adds one row per parameter, in gd.Config.Params order. For a combo parameter,
        /// ComboObject gets the value of gd's public property named like the parameter's Name,
        /// found by reflection; other rows store null there. The ComboBox column stays empty until
        /// Populate fills it. If a combo property is missing, a fatal-error event is raised and the
        /// loop stops, so the model holds only the rows before that parameter.
        /// </summary>
        public static void TreeModelFromCfg(GateDrive gd, out Gtk.TreeModel model)
        {
            Gtk.ListStore _list = new Gtk.ListStore(typeof(ConfigParameter), typeof(string), typeof(object), typeof(Gtk.ComboBox));
            foreach (ConfigParameter p in gd.Config.Params)
            {
                if (p.Type == ConfigParameter.CfgParamType.Combo)
                {
                    System.Reflection.PropertyInfo pi = gd.GetType().GetProperty(p.Name);
                    if (pi == null)
                    {
                        Event.RaiseEvent(Event.Values.CfgFatal_Err, "Couldn't find combo parameter property for " + p.Name);
                        break;
                    }

                    _list.AppendValues(p, p.ValueAsString(), pi.GetValue(gd, null));
                }
                else
                {
                    _list.AppendValues(p, p.ValueAsString(), null);
                }
            }
            model = _list;
        }

        /// <summary>
        /// Rewrites only the Value text and leaves the stored ConfigParameter alone, so rows whose
        /// new text differs from the stored value show as changed. Every parameter needs a row with
        /// the same Description. The first one without a match throws, after earlier rows were
        /// already updated.
        /// </summary>
        public static void UpdateTreeModelFromCfg(Gtk.TreeModel model, GateDriveConfig cfg)
        {
            foreach (ConfigParameter p in cfg.Params)
            {
                Gtk.TreeIter itr;
                if (FindEntryByDescr(model, p.Description, out itr))
                {
                    model.SetValue(itr, (int)ListStoreIndices.Value, p.ValueAsString());
                }
                else
                {
                    throw new IndexOutOfRangeException("Internal error in UpdateFromCfg");
                }
            }
        }

        public static void UpdateFromCfg (Gtk.TreeView tv, GateDriveConfig cfg)
        {
            UpdateTreeModelFromCfg(tv.Model, cfg);
        }

        /// <summary>
        /// Replaces the stored ConfigParameter objects and leaves the Value text, so this moves the
        /// baseline that edits are compared against. Matching and throwing work as in
        /// UpdateTreeModelFromCfg.
        /// </summary>
        public static void UpdateTreeModelBaseFromCfg(Gtk.TreeModel model, GateDriveConfig cfg)
        {
            foreach (ConfigParameter p in cfg.Params)
            {
                Gtk.TreeIter itr;
                if (FindEntryByDescr(model, p.Description, out itr))
                {
                    model.SetValue(itr, (int)ListStoreIndices.ConfigParam, p);
                }
                else
                {
                    throw new IndexOutOfRangeException("Internal error in UpdateFromCfg");
                }
            }
        }

        /// <summary>
        /// Updates base model with all elements (including current value) from the supplied GateDriveConfig
        /// </summary>
        public static void UpdateBaseFromCfg(Gtk.TreeView tv, GateDriveConfig cfg)
        {
            UpdateTreeModelBaseFromCfg (tv.Model, cfg);

        }

        /// <summary>
        /// Starts from a fresh configuration for gd's part number, not from gd.Config, and fills
        /// each parameter's Value from the row with the same Description. It throws
        /// IndexOutOfRangeException if the factory has no configuration or a parameter has no row.
        /// </summary>
        public static void ToCfg(Gtk.TreeView tv, GateDrive gd, out GateDriveConfig cfg)
        {
            Gtk.TreeModel model = tv.Model;

            if (!GateDriveConfigFactory.GetConfig(gd.PldPartNumber, out cfg))
            {
                throw new IndexOutOfRangeException("Execution error!");
            }

            foreach (ConfigParameter p in cfg.Params)
            {
                Gtk.TreeIter itr;
                if (FindEntryByDescr(model, p.Description, out itr))
                {
                    p.Value = Convert.ToDouble(model.GetValue(itr, (int)ListStoreIndices.Value));
                }
                else
                {
                    throw new IndexOutOfRangeException("Internal error in ToCfg");
                }
            }
        }

        /// <summary>
        /// Linear search from the first row: on true, iter points at the first row whose
        /// Description equals descr, so duplicates resolve to the earliest row. On false, iter is
        /// not a usable row.
        /// </summary>
        public static bool FindEntryByDescr(Gtk.TreeModel model, string descr, out Gtk.TreeIter iter)
        {
            model.GetIterFirst(out iter);
            for (int i = 0; i < model.IterNChildren(); i++)
            {
                if (((ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam)).Description == descr)
                {
                    return true;
                }
                model.IterNext(ref iter);
            }
            return false;
        }

        /// <summary>
        /// Returns true if on-screen TreeView values differ from underlying GateDrive cfg values
        /// </summary>
        public static bool IsChanged(Gtk.TreeView tv)
        {
            return IsTreeModelChanged(tv.Model);
        }

        /// <summary>
        /// Compares parsed text to the stored value exactly; for example, text "2.50" against Value
        /// 2.5 is unchanged. It stops at the first differing row and returns false for a null or
        /// empty model.
        /// </summary>
        public static bool IsTreeModelChanged(Gtk.TreeModel model)
        {
            if (model == null) return false;
            Gtk.TreeIter itr;
            model.GetIterFirst(out itr);
            for (int i = 0; i < model.IterNChildren(); i++)
            {
                ConfigParameter p = (ConfigParameter)model.GetValue(itr, (int)ListStoreIndices.ConfigParam);
                double val = Convert.ToDouble(model.GetValue(itr, (int)ListStoreIndices.Value));
                if (val != p.Value)
                {
                    return true;
                }
                model.IterNext(ref itr);
            }

            return false;
        }

        /// <summary>
        /// Actually implements GTK starting CellRenderer editing.
        /// </summary>
        public static bool StartEditing(Gtk.TreeView tv, string col_name)
        {
            // Uses only the first selected row. In the first column titled col_name, its first
            // renderer whose Visible is true gets the cursor and starts editing. First throws
            // InvalidOperationException if none is visible.
            Gtk.TreePath[] rows = tv.Selection.GetSelectedRows();
            if (rows.Length != 0)
            {
                 foreach (Gtk.TreeViewColumn _col in tv.Columns)
                 {
                     if (_col.Title == col_name)
                     {
                         Gtk.CellRenderer ren = _col.Cells.First(x => x.Visible);
                         if (ren.GetType() != typeof(Gtk.CellRendererCombo))
                            tv.SetCursorOnCell(rows[0], _col, ren, true);
                         return true;
                     }
                 }
                return false;
            }
            else
            {
                return false;
            }
        }

        private static void QueryToolTip(object o, Gtk.QueryTooltipArgs args)
        {
            Gtk.TreeView tv;
            Gtk.TreePath tp;
            Gtk.TreeIter itr;
            tv = o as Gtk.TreeView;
            if (tv != null)
            {
                int x, y;
                // Tooltip coordinates are widget-relative, while GetPathAtPos takes bin-window
                // coordinates that exclude the column header.
                tv.ConvertWidgetToBinWindowCoords(args.X, args.Y, out x, out y);
                tv.GetPathAtPos(x, y, out tp);

                if (tp != null)
                {
                    tv.Model.GetIter(out itr, tp);
                    ConfigParameter p = (ConfigParameter)tv.Model.GetValue(itr, (int)ListStoreIndices.ConfigParam);
                    double val = Convert.ToDouble(tv.Model.GetValue(itr, (int)ListStoreIndices.Value));
                    // A tooltip appears only on changed rows and shows the stored value. RetVal
                    // false suppresses it elsewhere, including outside any row.
                    if (val != p.Value)
                    {
                        // Maps the " -" placeholder that RenderUnits shows for empty units back to
                        // no units.
                        string units = (p.Units == " -" ? "" : p.Units);
                        if (p.Type == ConfigParameter.CfgParamType.Combo)
                        {
                            // Combo values are shown by label: the stored value is truncated to an
                            // int key, for example 2.0 becomes key 2.
                            var entrs = ((ComboCfg)tv.Model.GetValue(itr, (int)ListStoreIndices.ComboObject)).EntriesNoUnits();
                            if (entrs.ContainsKey((int)(p.Value)))
                                args.Tooltip.Text = "Original Value:  " + entrs[(int)p.Value] + units;
                            else args.Tooltip.Text = "Original Value Invalid.";
                            args.RetVal = true;
                        }
                        else { 
                            args.Tooltip.Text = "Original Value:  " + p.ValueAsString() + units;
                            args.RetVal = true;
                        }
                    }
                    else
                    {
                        args.RetVal = false;
                    }
                }
                else
                {
                    args.RetVal = false;
                }
            }
            else
            {
                args.RetVal = false;
            }
        }

        /// <summary>
        /// Parses the typed text, passes it through p.TruncateValue, and rejects results outside
        /// Min..Max with a CfgIncorrect_EDIT event and no recorded change. An accepted value that
        /// differs from the stored p.Value is recorded through _changes.Do as an EditParamChange
        /// from p.Value. Text that does not parse is logged, and no event is raised.
        /// </summary>
        private static void ValueEdited(object o, Gtk.EditedArgs args, Gtk.TreeView tv, Changes _changes)
        {
            Gtk.TreePath tp = new Gtk.TreePath(args.Path);
            Gtk.TreeModel model = tv.Model;
            Gtk.TreeIter itr;
            model.GetIter(out itr, tp);
            ConfigParameter p = (ConfigParameter)model.GetValue(itr, (int)ListStoreIndices.ConfigParam);
            string new_text = args.NewText;

            try
            {
                double val = Convert.ToDouble(new_text);
                val = p.TruncateValue(val);
                
                if (val < p.Min)
                {
                    Console.WriteLine("val " + val.ToString() + " < min");
                    Event.RaiseEvent(Event.Values.CfgIncorrect_EDIT, "The value entered " + val.ToString() + " is outside of allowed range " + p.Min.ToString() + ".." + p.Max.ToString() + "\nPlease try again.");
                }
                else if (val > p.Max)
                {
                    Console.WriteLine("val " + val.ToString() + " > max");
                    Event.RaiseEvent(Event.Values.CfgIncorrect_EDIT, "The value entered " + val.ToString() + " is outside of allowed range " + p.Min.ToString() + ".." + p.Max.ToString() + "\nPlease try again.");
                }
                else if (val != p.Value)
                {
                    EditParamChange epc = new EditParamChange(tv, p.Description, p.Value, val);
                    _changes.Do(epc);
                }
                else
                {
                    // ignore edit if it is the same as current value
                    double cur_val = Convert.ToDouble(tv.Model.GetValue(itr, (int)ListStoreIndices.Value));
                    if (cur_val != val)
                    {
                        // not the same as at beginning of edit, so publish changes
                        EditParamChange epc = new EditParamChange(tv, p.Description, cur_val, val);
                        _changes.Do(epc);
                    }
                    else
                    {
                        Console.WriteLine("ignoring edit as val is " + val.ToString() + "and p.Value is " + p.Value.ToString());
                    }
                }
                // Checks all rows after every parsed edit, including rejected ones, and raises
                // CHANGED while any row still differs and REVERTED otherwise.
                if (IsChanged(tv))
                {
                    Event.RaiseEvent(Event.Values.Cfg_CHANGED, "TODO");
                }
                else
                {
                    Event.RaiseEvent(Event.Values.Cfg_REVERTED, "TODO");
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine("Invalid entry! \"" + new_text + "\":" + e.ToString());
                return;
            }
        }

        /// <summary>
        /// The edited text is the chosen label. Its int key becomes the new value, and the rest
        /// follows the same branching and change events as ValueEdited without a range check.
        /// </summary>
        private static void ComboChanged(object sender, Gtk.EditedArgs args, Gtk.TreeView tv, Changes _changes)
        {
            Gtk.TreePath tp = new Gtk.TreePath(args.Path);
            Gtk.TreeModel model = tv.Model;
            Gtk.TreeIter itr;
            model.GetIter(out itr, tp);
            ConfigParameter p = (ConfigParameter)model.GetValue(itr, (int)ListStoreIndices.ConfigParam);
            string new_text = args.NewText;
            // Raised before the lookup, so COMBOSTOP follows COMBOSTART even when the label is not
            // found.
            Event.RaiseEvent(Event.Values.Treeview_COMBOSTOP,null);

            try
            {
                //go through cfg table looking it up to get value
                int val = -1;
                // Takes the key of the first entry whose label equals the text; -1 means no match,
                // and the method then returns with nothing recorded and no change event.
                foreach (KeyValuePair<int, string> kv in ((ComboCfg)model.GetValue(itr, (int)ListStoreIndices.ComboObject)).Entries())
                {
                    if (kv.Value == new_text) {
                        val = kv.Key;
                        break;
                    }
                }
                if (val == -1)
                {
                    Console.WriteLine("Eeek, val not found?!");
                    return;
                }

                double dval = (double)val;
               if (dval != p.Value)
                {
                    EditParamChange epc = new EditParamChange(tv, p.Description, p.Value, dval);
                    _changes.Do(epc);
                }
                else
                {
                    // ignore edit if it is the same as current value
                    double cur_val = Convert.ToDouble(tv.Model.GetValue(itr, (int)ListStoreIndices.Value));
                    if (cur_val != dval)
                    {
                        // not the same as at beginning of edit, so publish changes
                        EditParamChange epc = new EditParamChange(tv, p.Description, cur_val, dval);
                        _changes.Do(epc);
                    }
                    else
                    {
                        Console.WriteLine("ignoring edit as val is " + dval.ToString() + "and p.Value is " + p.Value.ToString());
                    }
                }

                if (IsChanged(tv))
                {
                    Event.RaiseEvent(Event.Values.Cfg_CHANGED, "TODO");
                }
                else
                {
                    Event.RaiseEvent(Event.Values.Cfg_REVERTED, "TODO");
                }
            }
            catch (FormatException e)
            {
                Console.WriteLine("Invalid entry! " + e.ToString());
                return;
            }
        }

        private static void ComboPic(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            (cell as Gtk.CellRendererPixbuf).Visible = (p.Type == ConfigParameter.CfgParamType.Combo);
        }

        /// <summary>
        /// Points the shared combo renderer at this row's label store and shows the label for the
        /// row's Value as an int key. It selects that label in the row's ComboBox and displays the
        /// box's ActiveText. A missing key or label shows "Invalid!", and a missing ComboBox or
        /// ComboCfg returns early after logging.
        /// </summary>
        private static void ComboValue(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {

            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            Gtk.CellRendererCombo renderer = cell as Gtk.CellRendererCombo;

            // Only rows whose type is the enum's default value hide the combo renderer here.
            if (p.Type == default(ConfigParameter.CfgParamType))
            {
                renderer.Visible = false;
                return;
            }
            renderer.Visible = true;

            Gtk.ComboBox _cb = (Gtk.ComboBox)model.GetValue(iter, (int)ListStoreIndices.ComboBox);
            if (_cb == null)
            {
                Console.WriteLine("Eek! - couldnt find combobox object?");
                return;
            }

            ComboCfg cfg = (ComboCfg)model.GetValue(iter, (int)ListStoreIndices.ComboObject);
            if (cfg == null)
            {
                Console.WriteLine("Eek! - couldnt find combocfg object?");
                return;
            }

            Dictionary<int,string> entrs = cfg.Entries();

            // Convert.ToInt32 does not accept fractional text such as "2.5" and throws
            // FormatException.
            int val = Convert.ToInt32(model.GetValue(iter, (int)ListStoreIndices.Value));

            renderer.Model = _cb.Model;

            // Red bold (800) marks a changed row and black normal (400) an unchanged one; the
            // stored value is truncated to int before comparing.
            if (val != (int)p.Value)
            {
                renderer.Foreground = "red";
                renderer.Weight = 800;
            }
            else
            {
                renderer.Foreground = "black";
                renderer.Weight = 400;
            }

            bool found = false;

            try
            {
                if (entrs.ContainsKey(val))
                {
                    string str = entrs[val];
                    if (SetComboActive(_cb, str))
                    {
                        found = true;
                    }
                    else
                    {
                        Console.WriteLine("ERROR1");
                    }
                }
            }
            catch (KeyNotFoundException e)
            {
                Console.WriteLine("ex is " + e.ToString());
                Console.WriteLine("ERROR2");
            }

            if (found)
            {
                renderer.Text = _cb.ActiveText;
                return;
            }

            renderer.Text = "Invalid!";
        }

        /// <summary>
        /// Selects by position: the first row of the box's model whose column-0 string equals descr
        /// becomes Active by its index. It returns false and leaves the selection as it was when
        /// nothing matches.
        /// </summary>
        private static bool SetComboActive (Gtk.ComboBox cb, string descr)
        {
            Gtk.TreeIter itr;
            Gtk.TreeModel _mod = cb.Model;
            _mod.GetIterFirst(out itr);
            for (int i = 0; i < _mod.IterNChildren(); i++)
            {
                if ((string)_mod.GetValue(itr, 0) == descr)
                {
                    cb.Active = i;
                    return true;
                }
                _mod.IterNext(ref itr);
            }
            return false;
        }

        /// <summary>
        /// The text is parsed before the type check, so even combo rows, where this renderer is
        /// hidden, must hold numeric Value text.
        /// </summary>
        private static void RenderValue (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            string text = (string)model.GetValue(iter, (int)ListStoreIndices.Value);
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            double val = Convert.ToDouble(text);
            Gtk.CellRendererText renderer = cell as Gtk.CellRendererText;

            if (p.Type == ConfigParameter.CfgParamType.Combo)
            {
                renderer.Visible = false;
                return;
            }
            renderer.Visible = true;

            // Exact comparison of the parsed text: "3" against 3.0 is black, while "3.1" against
            // 3.0 is red bold.
            if (val == p.Value)
            {
                renderer.Foreground = "black";
                renderer.Weight = 400;
            }
            else
            {
                renderer.Foreground = "red";
                renderer.Weight = 800;
            }
            renderer.Text = text;
        }

        private static void RenderUnits(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            if (p.Type == ConfigParameter.CfgParamType.Combo)
            {
                (cell as Gtk.CellRendererText).Visible = false;
                return;
            }
            (cell as Gtk.CellRendererText).Visible = true;

            // Empty units show as " -"; QueryToolTip and RenderMin treat " -" as no units.
            string units = (p.Units == "" ? " -" : p.Units);
            (cell as Gtk.CellRendererText).Text = units;
        }

        private static void RenderDescr(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            (cell as Gtk.CellRendererText).Text = p.Description;
        }

        private static void RenderMin(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            (cell as Gtk.CellRendererText).Foreground = "grey";
            (cell as Gtk.CellRendererText).Weight = 400;
            // Unitless parameters show Min with "n0", for example 1500 as "1,500" under an English
            // culture, and others with "n2", for example 0.5 as "0.50".
            string fmtstr = (p.Units == "" || p.Units == " -") ? "n0" : "n2";
            (cell as Gtk.CellRendererText).Text = p.Min.ToString (fmtstr);
        }

        /// <summary>
        /// Same formatting rule as RenderMin, applied to Max.
        /// </summary>
        private static void RenderMax(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter)
        {
            ConfigParameter p = (ConfigParameter)model.GetValue(iter, (int)ListStoreIndices.ConfigParam);
            (cell as Gtk.CellRendererText).Foreground = "grey";
            (cell as Gtk.CellRendererText).Weight = 400;
            string fmtstr = (p.Units == "" || p.Units == " -") ? "n0" : "n2";
            (cell as Gtk.CellRendererText).Text = p.Max.ToString(fmtstr);
        }

    }
}
