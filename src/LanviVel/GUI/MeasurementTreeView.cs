using System;
using System.Collections.Generic;
using Insight;

namespace LanviVel.GUI
{
    /// <summary>
    /// The live-measurement list. Its ListStore holds the resource, its latest CoAPCapParams (null
    /// until the first sample) and the gate drive, in columns 0, 1 and 2. The window appends
    /// rows itself, so the model must exist before this class is used; the columns are added on
    /// the first Update.
    /// </summary>
    public static class MeasurementTreeView
    {
        static readonly string[] _titles = { "Port", "Gate Drive", "Measurement", "Value", "Min", "Max", "Average" };

        /// <summary>
        /// Takes the latest samples of gd's rows from gd. Rows of other drives are left alone.
        /// </summary>
        public static void Update(Gtk.TreeView tv, GateDrive gd)
        {
            if (tv.Columns.Length == 0)
            {
                for (int i = 0; i < _titles.Length; i++)
                {
                    int col = i;
                    tv.AppendColumn(_titles[i], new Gtk.CellRendererText(), (Gtk.TreeCellDataFunc)((c, cell, model, iter) => RenderCell(cell, model, iter, col)));
                }
            }

            Gtk.ListStore store = (Gtk.ListStore)tv.Model;
            store.Foreach((model, path, itr) =>
            {
                CoAPCapParams p;
                if (model.GetValue(itr, 2) == gd && gd.GetLiveMeasurement((CoAPResource)model.GetValue(itr, 0), out p) && p != null)
                {
                    store.SetValue(itr, 1, p);
                }
                return false;
            });
        }

        public static bool GetActiveParam(Gtk.TreeView tv, out CoAPResource res, out GateDrive gd)
        {
            Gtk.TreeModel model;
            Gtk.TreeIter itr;
            return GetRow(tv.Selection.GetSelected(out model, out itr), model, itr, out res, out gd);
        }

        /// <summary>
        /// Moves the row of the named resource of the drive with the given address to the drop
        /// position (x, y). False if that row is not in this list, e.g. when it was dragged from
        /// the inactive list.
        /// </summary>
        public static bool Move(Gtk.TreeView dest, string friendlyName, string ipv6, int x, int y)
        {
            Gtk.ListStore store = (Gtk.ListStore)dest.Model;
            Gtk.TreeIter itr, pos;
            if (!Find(store, (r, g) => r.FriendlyName == friendlyName && g.IPv6Address == ipv6, out itr))
            {
                return false;
            }

            bool before;
            if (!GetDropRow(dest, x, y, out pos, out before))
            {
                // Dropped below the rows: to the end.
                store.IterNthChild(out pos, store.IterNChildren() - 1);
            }
            if (before)
                store.MoveBefore(itr, pos);
            else
                store.MoveAfter(itr, pos);
            return true;
        }

        /// <summary>
        /// x and y are in the coordinates of a button event on the list.
        /// </summary>
        public static bool GetResourceAtPos(Gtk.TreeView tv, int x, int y, out CoAPResource res, out GateDrive gd)
        {
            Gtk.TreePath path;
            Gtk.TreeIter itr = Gtk.TreeIter.Zero;
            bool found = tv.GetPathAtPos(x, y, out path) && tv.Model.GetIter(out itr, path);
            return GetRow(found, tv.Model, itr, out res, out gd);
        }

        /// <summary>
        /// Inserts the row at the drop position (x, y), or appends it when dropped below the rows.
        /// </summary>
        public static bool InsertActiveParam(Gtk.TreeView tv, int x, int y, CoAPResource res, CoAPCapParams parms, GateDrive gd)
        {
            Gtk.ListStore store = (Gtk.ListStore)tv.Model;
            Gtk.TreeIter pos;
            bool before;
            int idx = -1;
            if (GetDropRow(tv, x, y, out pos, out before))
            {
                idx = store.GetPath(pos).Indices[0] + (before ? 0 : 1);
            }
            store.InsertWithValues(idx, res, parms, gd);
            return true;
        }

        public static bool RemoveActiveParam(Gtk.TreeView tv, out CoAPResource res, out GateDrive gd)
        {
            Gtk.TreeModel model;
            Gtk.TreeIter itr;
            if (GetRow(tv.Selection.GetSelected(out model, out itr), model, itr, out res, out gd))
            {
                ((Gtk.ListStore)model).Remove(ref itr);
                return true;
            }
            return false;
        }

        public static bool RemoveParam(Gtk.TreeView tv, CoAPResource res, GateDrive gd)
        {
            Gtk.TreeIter itr;
            if (Find(tv.Model, (r, g) => r == res && g == gd, out itr))
            {
                ((Gtk.ListStore)tv.Model).Remove(ref itr);
                return true;
            }
            return false;
        }

        /// <summary>
        /// One entry per row, in list order, as saved to a measurements file.
        /// </summary>
        public static List<ActiveMeasurement> ListFriendlyNames(Gtk.TreeView tv)
        {
            List<ActiveMeasurement> list = new List<ActiveMeasurement>();
            tv.Model.Foreach((model, path, itr) =>
            {
                list.Add(new ActiveMeasurement() { Name = ((CoAPResource)model.GetValue(itr, 0)).FriendlyName, GDPort = ((GateDrive)model.GetValue(itr, 2)).PortNumber });
                return false;
            });
            return list;
        }

        /// <summary>
        /// First row for which match is true, in list order.
        /// </summary>
        private static bool Find(Gtk.TreeModel model, Func<CoAPResource, GateDrive, bool> match, out Gtk.TreeIter iter)
        {
            if (model.GetIterFirst(out iter))
            {
                do
                {
                    if (match((CoAPResource)model.GetValue(iter, 0), (GateDrive)model.GetValue(iter, 2)))
                        return true;
                } while (model.IterNext(ref iter));
            }
            return false;
        }

        private static bool GetRow(bool found, Gtk.TreeModel model, Gtk.TreeIter iter, out CoAPResource res, out GateDrive gd)
        {
            res = found ? (CoAPResource)model.GetValue(iter, 0) : null;
            gd = found ? (GateDrive)model.GetValue(iter, 2) : null;
            return found;
        }

        /// <summary>
        /// The row under a drop at (x, y), and whether the drop is on its upper half.
        /// </summary>
        private static bool GetDropRow(Gtk.TreeView tv, int x, int y, out Gtk.TreeIter iter, out bool before)
        {
            Gtk.TreePath path;
            Gtk.TreeViewDropPosition drop;
            iter = Gtk.TreeIter.Zero;
            before = false;
            if (tv.GetDestRowAtPos(x, y, out path, out drop) && tv.Model.GetIter(out iter, path))
            {
                before = drop == Gtk.TreeViewDropPosition.Before || drop == Gtk.TreeViewDropPosition.IntoOrBefore;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Values are shown scaled with units; the value gets an arrow when it rose or fell since
        /// the last sample. "-" until a sample is there.
        /// </summary>
        private static void RenderCell(Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter, int col)
        {
            CoAPResource res = (CoAPResource)model.GetValue(iter, 0);
            CoAPCapParams p = (CoAPCapParams)model.GetValue(iter, 1);
            GateDrive gd = (GateDrive)model.GetValue(iter, 2);
            string text = "-";

            switch (col)
            {
                case 0:
                    text = gd.PortNumber.ToString();
                    break;
                case 1:
                    text = gd.Name;
                    break;
                case 2:
                    text = res.FriendlyName;
                    break;
                default:
                    if (p != null)
                    {
                        CoAPCapParamProp prop = col == 3 ? p.CurrentValue : col == 4 ? p.MinValue : col == 5 ? p.MaxValue : p.FilteredValue;
                        if (prop.Valid)
                        {
                            text = res.FormatValue(prop.Value);
                            if (col == 3 && p.ValueTrend != CoAPCapParams.Trend.None)
                                text += p.ValueTrend == CoAPCapParams.Trend.Up ? " \u2191" : " \u2193";
                        }
                    }
                    break;
            }
            (cell as Gtk.CellRendererText).Text = text;
        }
    }
}
