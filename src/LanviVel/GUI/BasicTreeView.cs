/*
 * Builds a plain, read-only text grid over any tree model. Populate first checks that there is one
 * title for each model column. It then clears the view's existing columns through Clear, adds one
 * text column per model column, and attaches the model.
 */
using System;
using System.Collections.Generic; //just needed for List

namespace LanviVel.GUI
{
    public static class BasicTreeView
    {
        public static void Clear(Gtk.TreeView tv)
        {
            foreach (Gtk.TreeViewColumn col in tv.Columns)
            {
                tv.RemoveColumn(col);
            }
        }

        public static bool Populate(Gtk.TreeView tv, List<string> col_titles, Gtk.TreeModel model)
        {
            int cols = model.NColumns;
            // A mismatch is logged and returns false before Clear, so the view keeps its previous
            // columns and model.
            if (col_titles.Count != cols)
            {
                Console.WriteLine("BasicTreeView: Number of titles (\"" + col_titles.Count.ToString() + "\") does not match number of colums (\"" + cols.ToString() + "\")!");
                return false;
            }

            Clear(tv);

            Gtk.TreeViewColumn[] col = new Gtk.TreeViewColumn[cols];
            for (int i = 0; i < cols; i++)
            {
                col[i] = new Gtk.TreeViewColumn();
                col[i].Title = col_titles[i];
                tv.AppendColumn(col[i]);
                Gtk.CellRendererText r0 = new Gtk.CellRendererText();
                col[i].PackStart(r0, true);
                // Binds the renderer's text to model column i, so titles and data match by index.
                col[i].AddAttribute(r0, "text", i);
                col[i].Reorderable = false;
            }
            tv.Model = model;
            tv.HasTooltip = false;

            tv.ShowAll();
            return true;
        }
    }
}
