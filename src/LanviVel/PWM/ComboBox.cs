/*
 * Fills and reads GTK combo boxes whose single string column holds per-port pulse choices, tying
 * the meaning of each row to its position and its text. AddDefaultPulseTypes writes four rows in a
 * fixed order, and GetPulseType, SetPulseType and IsMaster map that order by index. AddMaster adds
 * slave rows, which GetPort and GetSlaveMaster later find by parsing their text and RemoveMaster
 * finds by exact match. SetEntries replaces the model with a fresh one-column ListStore. AddMaster
 * and RemoveMaster cast the model to ListStore, so SetEntries must have run on the box first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Gtk;
using Insight;

namespace LanviVel.PWM
{
    public static class ComboBox
    {
	    /// <summary>
	    /// Row order matters: index 0 is disabled, 1 single, 2 double and 3 double master. For idx
	    /// 2 the rows read "Port 2 Disabled" and so on, and the first row is made active.
	    /// </summary>
	    public static void AddDefaultPulseTypes(Gtk.ComboBox box, int idx)
	    {
            List<string> entries = new List<string>();
            entries.Add(String.Format("Port {0} Disabled", idx) );
            entries.Add(String.Format("Port {0} Single Pulse", idx));
            entries.Add(String.Format("Port {0} Double Pulse", idx));
            entries.Add(String.Format("Port {0} Double Pulse (Master)", idx));
            SetEntries(box, entries, 0);
	    }

	    /// <summary>
	    /// The row is appended after the four defaults, so slave rows sit at index 4 and above,
	    /// where GetPulseType's default branch reads them as Single.
	    /// </summary>
	    public static void AddMaster(Gtk.ComboBox box, int idx, int master_idx)
	    {

	        ((ListStore)box.Model).AppendValues(String.Format("Port {0} Slave Pulse (Port {1})", idx, master_idx));
	    }

	    /// <summary>
	    /// Takes the number after the first "Port " that is followed by a space. port is -1 when
	    /// there is no match or no active entry.
	    /// </summary>
	    public static bool GetPort(Gtk.ComboBox box, out int port)
	    {
            // The first match wins, so "Port 3 Slave Pulse (Port 1)" yields 3, since "Port 1)" has
            // no space after its digits. An active text of null is treated as empty and fails.
            Match match = Regex.Match(box.ActiveText ?? "", @"Port (\d+) ");
            if (match.Success && int.TryParse(match.Groups[1].Value, out port))
            {
                return true;
            }
            port = -1;
            return false;
	    }

	    public static bool GetSlaveMaster(Gtk.ComboBox box, out int my_idx, out int master_idx)
	    {
            // This matches only slave rows. For "Port 3 Slave Pulse (Port 1)" my_idx is 3 and
            // master_idx is 1, and both are -1 for any other text.
            Match match = Regex.Match(box.ActiveText ?? "", @"Port (\d+) Slave Pulse \(Port (\d+)\)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out my_idx) && int.TryParse(match.Groups[2].Value, out master_idx))
            {
                return true;
            }
            my_idx = -1;
            master_idx = -1;
            return false;
	    }

        /// <summary>
        /// Helper function to find an entry in the supplied model by its text content (sometimes named description).
        /// </summary>
        /// <param name="model">The TreeModel to search</param>
        /// <param name="descr">The text contents of the entry to find</param>
        /// <param name="iter">If found, the iterator pointing at the matching entry</param>
        /// <returns>Returns 'true' if a match for 'descr' was found in 'model'. 'false' otherwise.</returns>
        static bool FindEntryByDescr(TreeModel model, string descr, out TreeIter iter)
        {
            // Rows are walked by count, not by IterNext's result, so an empty model returns false
            // without reading. Column 0 is compared by exact string equality, and the first of any
            // duplicate rows wins.
            model.GetIterFirst(out iter);
            for(int i = 0; i < model.IterNChildren(); i++)
            {
                if((string)model.GetValue(iter, 0) == descr)
                {
                    return true;
                }
                model.IterNext(ref iter);
            }
            return false;
        }
	    public static List<string> GetEntries(Gtk.ComboBox box)
        {
            // Uses the same walk as FindEntryByDescr, copying column 0 of each row in order. An
            // empty model gives an empty list.
            List<string> ret = new List<string>();
            TreeModel model = box.Model;
            TreeIter iter;
            model.GetIterFirst(out iter);
            for(int i = 0; i < model.IterNChildren(); i++)
            {
                ret.Add((string)model.GetValue(iter, 0));
                model.IterNext(ref iter);
            }

            return ret;
        }
        public static void SetEntries(Gtk.ComboBox box, List<string> entries, int active)
        {
            Console.WriteLine("setentries, active = " + active);
            // Clearing drops the renderers packed by an earlier call, so repeated calls do not
            // stack text cells before the new one is bound to column 0.
            box.Clear();
            CellRendererText cell = new CellRendererText();
            box.PackStart(cell, false);
            box.AddAttribute(cell, "text", 0);
            ListStore ls = new ListStore(typeof(string));
            box.Model = ls;
            foreach (string s in entries)
            {

                ls.AppendValues(s);
            }
            // This method detaches no handler, so setting Active here can raise the box's Changed
            // event.
            box.Active = active;
        }

	    public static void RemoveMaster(Gtk.ComboBox box, int idx, int master_idx, EventHandler hndlr)
	    {
            // turn off change event so we don't cascade events here and lose the correct values
            if(hndlr != null)
                box.Changed -= hndlr;
            
            // The detach and reattach around this lookup must stay paired, or the handler is lost
            // or added twice. When no row matches, nothing is removed.
            TreeIter i;
            if(FindEntryByDescr(box.Model, String.Format("Port {0} Slave Pulse (Port {1})", idx, master_idx), out i))
            {
                ((ListStore)box.Model).Remove(ref i);
            }

            if(hndlr != null)
                box.Changed += hndlr;
        }

	    public static bool IsMaster(Gtk.ComboBox box)
	    {
            // Index 3 is the master row, which GetPulseType reports as Double like index 2.
            return box.Active == 3;

	    }
	    public static Pulse.Type GetPulseType(Gtk.ComboBox box)
	    { 
            // An index of -1 (no active row) and slave rows at 4 and above fall to the default
            // branch and read as Single.
            switch (box.Active)
            {
                case 0:
                    return Pulse.Type.Disabled;
                case 1:
                    return Pulse.Type.Single;
                case 2:
                case 3:
                    return Pulse.Type.Double;

                default:
                    return Pulse.Type.Single;
            }
		}

	    public static void SetPulseType(Gtk.ComboBox box, Pulse.Type type, EventHandler hndlr)
	    {
            // The handler is detached so that this programmatic selection does not fire it. Double
            // always selects index 2, never the master row 3 or a slave row.
            if(hndlr != null)
                box.Changed -= hndlr;
            
            switch(type)
            {
                case Pulse.Type.Single:
                    box.Active = 1;
                    break;
                case Pulse.Type.Double:
                    box.Active = 2;
                    break;
                case Pulse.Type.Disabled:
                default:
                    box.Active = 0;
                    break;
            }

            if(hndlr != null)
                box.Changed += hndlr;

        }
    }
}
