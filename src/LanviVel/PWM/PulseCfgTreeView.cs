/*
 * Builds and keeps up a two-column GTK tree view for editing pulse parameters. Each row of the
 * backing model holds its own Pulse and Param in the columns named by ListStoreIndices. Populate
 * wraps that model in a filter that shows or hides rows from each row's combo box, and renders
 * name, value and a µs unit through cell data functions. ValueEdited range-checks an edit, applies
 * it through Pulse.Set and stores the rounded result back. Update re-reads every row's value from
 * its pulse.
 */
using System;
using Gtk;
using LanviVel;
using Insight;

namespace LanviVel.PWM
{
    public static class PulseCfgTreeView
    {
        /// <summary>
        /// The backing model must use this column order, with a string name, double value, min and
        /// max, a Gtk.ComboBox, a Pulse and a Pulse.Param.
        /// </summary>
        public enum ListStoreIndices
        {
            Name = 0,
            Value = 1,
            Min = 2,
            Max = 3,
            Combo = 4,
            Pulse = 5,
            Param = 6,
        };

        public static void Clear(TreeView tv)
        {
            foreach(TreeViewColumn col in tv.Columns) 
            {
                tv.RemoveColumn(col);
            }
        }
        
        public static void Update(TreeView tv)
        {
            // The tree view's model must be the filter set by Populate. The walk goes over the
            // unfiltered child model so that hidden rows are refreshed too.
            TreeModel model = ((TreeModelFilter)tv.Model).ChildModel;
            TreeIter iter;
            model.GetIterFirst(out iter);
            for(int i = 0; i < model.IterNChildren(); i++)
            {
                Pulse p = (Pulse)model.GetValue(iter, (int)PulseCfgTreeView.ListStoreIndices.Pulse);
                Pulse.Param param = (Pulse.Param)model.GetValue(iter,(int)PulseCfgTreeView.ListStoreIndices.Param);
                model.SetValue(iter, (int)PulseCfgTreeView.ListStoreIndices.Value, p.Get(param));
                model.IterNext(ref iter);
            }
        }

        public static void Populate(TreeView tv, TreeModel model)
        {
            Clear(tv);
            TreeViewColumn nameCol = new TreeViewColumn();
            TreeViewColumn valueCol = new TreeViewColumn();

            nameCol.Title = "Name";
            valueCol.Title = "Value";

            tv.AppendColumn(nameCol);
            tv.AppendColumn(valueCol);

            // The data stays in the child model, and FilterTV decides per row what the view shows.
            TreeModelFilter filter = new TreeModelFilter(model, null);
            filter.VisibleFunc = new TreeModelFilterVisibleFunc(FilterTV);
            tv.Model = filter;
            
            CellRendererText nameCellText = new CellRendererText();
            nameCol.PackStart(nameCellText, true);
            nameCol.SetCellDataFunc(nameCellText, new TreeCellDataFunc(RenderDescr));
            nameCol.Reorderable = false;

            CellRendererText valueCellText = new CellRendererText();
            valueCellText.Editable = true;
            // The closure captures tv so that ValueEdited can reach the filter and its child
            // model.
            valueCellText.Edited += delegate (object sender, EditedArgs e) { ValueEdited(sender, e, tv); };
            valueCellText.EditingStarted += delegate(object o, EditingStartedArgs args)
            {
                Console.WriteLine("Editing started");
            };
            valueCellText.EditingCanceled += delegate (object sender, EventArgs e)
            {
                Console.WriteLine("Editing cancelled");
            };
            valueCol.PackStart(valueCellText, false);
            valueCol.SetCellDataFunc(valueCellText, new TreeCellDataFunc(RenderValue));
            valueCol.Reorderable = true;

            CellRendererText unitsCellText = new CellRendererText();
            unitsCellText.Alignment = Pango.Alignment.Left;
            valueCol.PackStart(unitsCellText, false);
            valueCol.SetCellDataFunc(unitsCellText, new TreeCellDataFunc(RenderUnits));

            tv.HasTooltip = false;

        }
        static bool FilterTV(TreeModel model, TreeIter iter)
        {
            Gtk.ComboBox combo = (Gtk.ComboBox)model.GetValue(iter, (int)PulseCfgTreeView.ListStoreIndices.Combo);
            string name = (string)model.GetValue(iter, (int)PulseCfgTreeView.ListStoreIndices.Name);
            Pulse.Type ptype = LanviVel.PWM.ComboBox.GetPulseType(combo);
            // A row is hidden when its combo reads Disabled, and a "Pulse 2" row is hidden when
            // the combo reads Single. Slave rows read as Single, so their pulse 2 rows are hidden,
            // while the master row reads as Double.
            return (ptype != LanviVel.PWM.Pulse.Type.Disabled
                    && !(name.StartsWith("Pulse 2") && ptype == LanviVel.PWM.Pulse.Type.Single)
                   );
            
        }
        static void RenderDescr(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            (cell as CellRendererText).Text = (string)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Name);
        }

        static void RenderValue(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            // The value column must hold a double, and ToString formats it with the current
            // culture.
            double sValue = (double)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Value);
            (cell as CellRendererText).Text = sValue.ToString();
        }

        static void RenderUnits(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
        {
            (cell as CellRendererText).Text = "μs"; 
        }

        static void ValueEdited(object o, EditedArgs args, TreeView tv)
        {
            // args.Path is a path in the filter model, so iter points into the filter. Reads go
            // through it, but the write below goes to the child model at the converted iter.
            TreePath path = new TreePath(args.Path);
            TreeModel model = tv.Model;

            TreeIter iter;
            model.GetIter(out iter, path);
            double oldValue = (double)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Value);

            string editedValue = args.NewText;
            
            try
            {
                double editedDoubleValue = Convert.ToDouble(editedValue);


                    if (editedDoubleValue != oldValue)
                    {
                        double min = (double)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Min);
                        double max = (double)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Max);
                        // The range is checked on the typed value before rounding, so with a max
                        // of 100 an entry of 100.01 is rejected. An accepted 1.234 is stored as
                        // 1.24, the value returned by Set.
                        if ((editedDoubleValue < min) || (editedDoubleValue > max))
                        {
                            Event.RaiseEvent(Event.Values.CfgIncorrect_EDIT, "The value entered " + editedDoubleValue.ToString() + " is outside of allowed range " + min + ".." + max +
                                             "\nPlease try again.");
                        }
                        else
                        {
                            TreeModelFilter mf = (TreeModelFilter)tv.Model;

                            Pulse pulse = (Pulse)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Pulse);
                            Pulse.Param param = (Pulse.Param)model.GetValue(iter, (int) PulseCfgTreeView.ListStoreIndices.Param);
                            editedDoubleValue = pulse.Set(param, editedDoubleValue);
                            mf.ChildModel.SetValue(mf.ConvertIterToChildIter(iter), (int)PulseCfgTreeView.ListStoreIndices.Value, editedDoubleValue);
                            // The change event is raised only after both the pulse and the model
                            // hold the new value.
                            Event.RaiseEvent(Event.Values.Pulse_Cfg_CHANGED, "TODO");
                        }
                    }

            }
            catch(System.FormatException e)
            {
                Console.WriteLine("Invalid entry! " + e.ToString());
            }

        }

        public static bool StartEditing(TreeView tv, string col_name)
        {
            // Returns false when nothing is selected or when no column title equals col_name.
            // Populate creates only "Name" and "Value". Editing starts on the first selected row.
            TreePath[] selection = tv.Selection.GetSelectedRows();
            if(selection.Length > 0)
            {
                foreach(TreeViewColumn col in tv.Columns)
                {
                    if(col.Title == col_name)
                    {
                        tv.SetCursor(selection[0], col, true);
                        return true;
                    }
                }
            }
            return false; // no rows selected, don't do anything
        }
    }
}
