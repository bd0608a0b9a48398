using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// A look-up table of the model: its row axis across the top, its column axis down the side,
    /// one data view per page and, for tables with pages, the page values on the page labels. The
    /// axes are as big as the table's default at most. Axes that take their values from the same
    /// parameter are kept equal across tables through the shared axis register.
    /// </summary>
    public class TableTjSetting : TjSetting
    {
        TableConfigParam<float, float> _table;
        RowAxis<float> _row_axis;
        ColAxis<float> _col_axis;
        List<TreeView> _pages;
        Dictionary<string, List<Axis<float>>> _axis_refs;
        int _cell_width;
        // Page, row and column, sized by the default table, so that an axis that shrinks and grows
        // again gets its old values back.
        float[][][] _data;

        public TableTjSetting(string param_name, Config config,
                              TreeView row_tv, TreeView col_tv, List<TreeView> page_tvs,
                              Label row_label, Label col_label, List<Label> page_labels,
                              System.Action changed,
                              Button col_add, Button col_rm, Button row_add, Button row_rm,
                              Dictionary<string, List<Axis<float>>> axis_refs)
            : base(param_name, config, changed)
        {
            _table = (TableConfigParam<float, float>)_param;
            _pages = page_tvs;
            _axis_refs = axis_refs;

            var disp = _table.DisplayTable;
            var dflt = _table.DefaultTable;

            _row_axis = new RowAxis<float>(AxisType.Row, disp.RowAxis.Values, dflt.RowAxis.NElems,
                disp.RowAxis.MutableValues, disp.RowAxis.MutableDimension, disp.RowAxis.Units, disp.RowAxis.Name,
                row_label, row_tv, float.MinValue, float.MaxValue, disp.RowAxis.RefName, AxisEdited);
            Register(_row_axis, disp.RowAxis.RefName);
            _col_axis = new ColAxis<float>(AxisType.Column, disp.ColAxis.Values, dflt.ColAxis.NElems,
                disp.ColAxis.MutableValues, disp.ColAxis.MutableDimension, disp.ColAxis.Units, disp.ColAxis.Name,
                col_label, col_tv, float.MinValue, float.MaxValue, disp.ColAxis.RefName, AxisEdited);
            Register(_col_axis, disp.ColAxis.RefName);
            // The page values can't be edited, they are only shown on the page labels.
            if (page_labels != null)
                new PageAxis<float>(AxisType.Page, disp.PageAxis.Values, disp.PageAxis.Units,
                    disp.PageAxis.Name, page_labels, disp.PageAxis.RefName, AxisEdited);
            _cell_width = row_tv.Columns[0].FixedWidth;

            // Rows and columns past the shown table repeat its last row and column.
            _data = new float[disp.NPages][][];
            for (int pg = 0; pg < disp.NPages; pg++)
            {
                _data[pg] = new float[dflt.NRows][];
                for (int row = 0; row < dflt.NRows; row++)
                {
                    float[] src = disp.Rows[Math.Min(row, disp.NRows - 1) + pg * disp.NRows];
                    _data[pg][row] = new float[dflt.NCols];
                    for (int col = 0; col < dflt.NCols; col++)
                        _data[pg][row][col] = src[Math.Min(col, src.Length - 1)];
                }
            }

            foreach (TreeView tv in _pages)
            {
                tv.EnableGridLines = TreeViewGridLines.Both;
                tv.HeadersVisible = false;
            }
            ShowData();

            col_add.Sensitive = col_rm.Sensitive = disp.RowAxis.MutableDimension;
            col_add.Clicked += (sender, e) => Resize(_row_axis, 1);
            col_rm.Clicked += (sender, e) => Resize(_row_axis, -1);
            if (row_add != null)
                row_add.Clicked += (sender, e) => Resize(_col_axis, 1);
            if (row_rm != null)
                row_rm.Clicked += (sender, e) => Resize(_col_axis, -1);
        }

        void Register(Axis<float> axis, string refname)
        {
            if (refname == null)
                return;

            List<Axis<float>> axes;
            if (!_axis_refs.TryGetValue(refname, out axes))
                _axis_refs[refname] = axes = new List<Axis<float>>();
            axes.Add(axis);
        }

        /// <summary>
        /// An edited axis value goes to every other axis that shares its parameter.
        /// </summary>
        void AxisEdited(string refname, Axis axis)
        {
            if (refname != null)
                foreach (var other in _axis_refs[refname])
                    if (other != axis)
                        other.SetValues(((Axis<float>)axis).Values);
            _changed();
        }

        void Resize(Axis<float> axis, int by)
        {
            if (axis.SetDimension(axis.Values.Length + by))
            {
                ShowData();
                _changed();
            }
        }

        // One column per row axis element and one row per column axis element, on every page.
        void ShowData()
        {
            int ncols = _row_axis.Values.Length;
            int nrows = _col_axis.Values.Length;

            for (int pg = 0; pg < _pages.Count; pg++)
            {
                TreeView tv = _pages[pg];
                foreach (TreeViewColumn column in tv.Columns)
                    tv.RemoveColumn(column);

                var ls = new ListStore(Enumerable.Repeat(typeof(string), ncols).ToArray());
                for (int row = 0; row < nrows; row++)
                    ls.AppendValues(_data[pg][row].Take(ncols).Select(v => (object)v.ToString(CultureInfo.InvariantCulture)).ToArray());

                for (int col = 0; col < ncols; col++)
                {
                    var renderer = new CellRendererText { Editable = true, Xalign = 0.5f };
                    int page = pg, idx = col;
                    renderer.Edited += (sender, e) => DataEdited(page, idx, e);

                    var column = new TreeViewColumn { Sizing = TreeViewColumnSizing.Fixed, FixedWidth = _cell_width };
                    column.PackStart(renderer, true);
                    column.AddAttribute(renderer, "text", col);
                    tv.AppendColumn(column);
                }
                tv.Model = ls;
            }
        }

        void DataEdited(int page, int col, EditedArgs args)
        {
            float value;
            if (!float.TryParse(args.NewText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return;

            var path = new TreePath(args.Path);
            var ls = (ListStore)_pages[page].Model;
            TreeIter iter;
            ls.GetIter(out iter, path);
            _data[page][path.Indices[0]][col] = value;
            ls.SetValue(iter, col, value.ToString(CultureInfo.InvariantCulture));
            _changed();
        }

        public override bool Validate()
        {
            return _row_axis.Valid && _col_axis.Valid;
        }

        public override bool SetValue()
        {
            int ncols = _row_axis.Values.Length;
            int nrows = _col_axis.Values.Length;

            // Page by page, as the table keeps them
            var rows = new List<float[]>();
            foreach (float[][] page in _data)
                for (int row = 0; row < nrows; row++)
                    rows.Add(page[row].Take(ncols).ToArray());

            return _table.SetValue(_row_axis.Values, _col_axis.Values, rows);
        }
    }
}
