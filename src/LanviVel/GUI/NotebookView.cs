/*
 * Shows a chosen subset of a notebook's pages and restores a remembered current page. Show reveals
 * the pages whose indices are in the list and hides the others. Hide hides only the listed pages.
 * SaveCurrentPage records the current page so the next Show or Hide selects it again.
 */
using System;
using System.Collections.Generic;

namespace LanviVel.GUI
{
    public class NotebookView
    {
        public bool Visible { get { return _nb.Visible; } set { _nb.Visible = value; } }

        private List<int> _visible_pages;

        private int _current_page;

        private Gtk.Notebook _nb;

        public NotebookView(Gtk.Notebook nb, List<int> visible_pages, int initial_page)
        {
            _nb = nb;
            _current_page = initial_page;
            _visible_pages = visible_pages;
        }

        public void Show()
        {

            for (int i = 0; i < _nb.NPages; i++)
            {
                Gtk.Widget _p = _nb.GetNthPage(i);
                if (_visible_pages.Contains(i))
                    _p.Show();
                else
                    _p.Hide();
            }
            // Set after the pages are shown, because GTK does not switch to a hidden page.
            _nb.CurrentPage = _current_page;
        }

        public void Hide()
        {
            for (int i = 0; i < _nb.NPages; i++)
            {
                Gtk.Widget _p = _nb.GetNthPage(i);
                if (_visible_pages.Contains(i))
                    _p.Hide();
            }
            _nb.CurrentPage = _current_page;
        }

        public void SaveCurrentPage()
        {
            _current_page = _nb.CurrentPage;
        }
    }
}
