namespace LanviVel.GUI
{
    /// <summary>
    /// The list of measurements that are not live, one CoAPResource per row in column 0.
    /// </summary>
    public static class ParamListTreeView
    {
        /// <summary>
        /// Removes the column and keeps the model, so the model can still be locked.
        /// </summary>
        public static void Clear(Gtk.TreeView tv)
        {
            foreach (Gtk.TreeViewColumn col in tv.Columns)
            {
                tv.RemoveColumn(col);
            }
        }

        /// <summary>
        /// Shows the friendly name of each resource of the given ListStore.
        /// </summary>
        public static void Populate(Gtk.TreeView tv, Gtk.TreeModel model)
        {
            Clear(tv);
            tv.AppendColumn("Measurement", new Gtk.CellRendererText(), (Gtk.TreeCellDataFunc)((col, cell, m, iter) =>
                (cell as Gtk.CellRendererText).Text = ((CoAPResource)m.GetValue(iter, 0)).FriendlyName));
            tv.Model = model;
        }

        public static bool GetActiveParam(Gtk.TreeView tv, out CoAPResource res)
        {
            Gtk.TreeModel model;
            Gtk.TreeIter itr;
            bool found = tv.Selection.GetSelected(out model, out itr);
            res = found ? (CoAPResource)model.GetValue(itr, 0) : null;
            return found;
        }

        public static bool RemoveActiveParam(Gtk.TreeView tv, out CoAPResource res)
        {
            Gtk.TreeModel model;
            Gtk.TreeIter itr;
            bool found = tv.Selection.GetSelected(out model, out itr);
            res = found ? (CoAPResource)model.GetValue(itr, 0) : null;
            if (found)
            {
                ((Gtk.ListStore)model).Remove(ref itr);
            }
            return found;
        }

        public static bool RemoveParam(Gtk.TreeView tv, CoAPResource res)
        {
            Gtk.ListStore store = (Gtk.ListStore)tv.Model;
            Gtk.TreeIter itr;
            if (store.GetIterFirst(out itr))
            {
                do
                {
                    if (store.GetValue(itr, 0) == res)
                    {
                        store.Remove(ref itr);
                        return true;
                    }
                } while (store.IterNext(ref itr));
            }
            return false;
        }
    }
}
