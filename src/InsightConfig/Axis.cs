/*
 * Edits the values along one axis of a configuration by keeping a value array beside a GTK
 * ListStore shown in a TreeView, either as one row of columns (RowAxis) or one column of rows
 * (ColAxis), while PageAxis only writes fixed values into labels. In Axis<T>, the constructor
 * copies the defaults, builds the store through SetValuesInternal, adds one view element per value
 * through AddElement, then attaches the store and fills the label. SetDimension adds or removes
 * view elements before updating the count and rebuilding the store, and each SetValuesInternal
 * call is followed by pointing the view at _ls again. A committed cell edit is parsed under en-US
 * culture, range-checked, written to both array and store, and reported through the notify
 * callback. Cells lower than the preceding element are drawn red, and Valid reports whether the
 * sequence is non-decreasing.
 */
using System;
using System.Runtime.CompilerServices;

using System.Collections.Generic;

using System.Linq;

using Gdk;
using GLib;
using Gtk;

using VELMENEX;

using static System.Convert;

namespace InsightConfig
{
    public abstract class Axis<T> : Axis
    {
        #region members
        /// <summary>
        /// Null until the constructor's first SetValuesInternal call; subclasses either replace or
        /// refill it there.
        /// </summary>
        protected ListStore _ls = null;
        /// <summary>
        /// Can be longer than _nelems, since SetDimension only ever grows it; entries past the
        /// count are kept and reappear on regrowth: [1,2,3,4] shrunk to 2 then grown to 3 shows
        /// 1,2,3.
        /// </summary>
        protected T[] _values;
        /// <summary>
        /// True from a cell's EditingStarted until its Edited or EditingCanceled, so MouseLeft
        /// leaves the selection alone while an editor is open.
        /// </summary>
        protected bool _editing = false;
        /// <summary>
        /// Checked only in ValueEdited; defaults and SetValues are not range-checked.
        /// </summary>
        protected Range<T> _range;
        protected bool _mutable_values;
        /// <summary>
        /// When false, SetDimension refuses every change.
        /// </summary>
        protected bool _mutable_dimension;

        protected Label _label;

        protected abstract void SetValuesInternal(T[] values);
        #endregion

        #region abstract methods
        protected abstract void AddElement(int idx);
        protected abstract void RmElement(int idx);
        #endregion

        #region public
        /// <summary>
        /// Copies only the first _nelems entries, hiding entries kept after a shrink and keeping
        /// callers out of the internal array.
        /// </summary>
        public T[] Values { get {
            T[] ret = new T[_nelems];
            System.Array.Copy(_values, ret, _nelems);

            return ret;
        } }

        public bool Valid { get { return Validate(); } }
        #endregion

        #region constructors
        public Axis(
            AxisType type,
            T[] dflt_values,
            int max_nelems,
            bool mutable_values, bool mutable_dimension,
            string units, string name, Label label,
            TreeView tv,
            dynamic min, dynamic max,
            string refname, Action<string, Axis> notify_fn)
            : base(type, dflt_values.Length, max_nelems, units, name, tv, refname, notify_fn)
        {
            _mutable_values = mutable_values;
            _mutable_dimension = mutable_dimension;

            _range = new Range<T>(min, max);
            // Cloned so later edits never write into the caller's array.
            _values = (T[])dflt_values.Clone();

            // The store is built first but attached only after the view is cleared and its columns
            // are added.
            SetValuesInternal(dflt_values);
            // At the current count this changes nothing: it returns false from the guard when the
            // dimension is fixed or below 2, otherwise true from the equality check.
            SetDimension(_nelems); 

            ClearTreeview();
            for (int i = 0; i < _nelems; i++)
                AddElement(i);
            _tv.EnableGridLines = TreeViewGridLines.Both;
            _tv.HeadersVisible = false;
            // Read-only axes disable selection entirely.
            _tv.Selection.Mode = _mutable_values ? SelectionMode.Single : SelectionMode.None;
            _tv.Model = _ls;
            // Leave events must be in the event mask for LeaveNotifyEvent to fire.
            _tv.Events |= EventMask.LeaveNotifyMask;
            if (_mutable_values)
                _tv.LeaveNotifyEvent += new LeaveNotifyEventHandler(MouseLeft);

            _label = label;
            PopulateLabel();
        }
        #endregion

        #region setters
        /// <summary>
        /// _nelems is unchanged: the store truncates or pads with default(T), so two values at a
        /// count of 3 give v0, v1, default.
        /// </summary>
        public void SetValues(T[] values) {
            _values = (T[])values.Clone();
            SetValuesInternal(_values);
            _tv.Model = _ls;
        }

        protected void PopulateLabel() {
            _label.UseMarkup = true;
            // Name and units go into Pango markup as given, e.g. name "Speed" and units "rpm" give
            // "<i>Speed (rpm) </i>".
            _label.LabelProp = "<i>" + _name + " (" + _units + ") </i>";
        }
        #endregion

        #region overrides
        /// <summary>
        /// Returns false for a fixed dimension or a count outside 2.._max_nelems, true when already
        /// at the count or after resizing.
        /// </summary>
        public override bool SetDimension(int nelems) {
            if (!_mutable_dimension || nelems < 2 || nelems > _max_nelems)
                return false;
            if (nelems == _nelems)
                return true;

            // Must run before _nelems changes, because AdjustElements measures how many elements
            // to add or remove from the old count.
            AdjustElements(nelems);

            _nelems = nelems;
            // Only growth past the array length pads, copying the last value: [1,2,3] grown to 5
            // becomes [1,2,3,3,3].
            var diff = _nelems - _values.Length;
            if (diff > 0) {
                var vl = _values.Length;
                Array.Resize(ref _values, _nelems);
                for (int i = 0; i < diff; i++)
                    _values[vl + i] = _values[vl - 1];
            }

            SetValuesInternal(_values);
            // RowAxis builds a new store in SetValuesInternal, so the view must be pointed at it
            // again, here and in SetValues.
            _tv.Model = _ls;
            return true;
        }

        private bool Validate()
        {
            bool ret = true;
            // Compares T through dynamic over the first _nelems entries and stops at the first
            // descent: [1,3,2] fails at i=1; fewer than two elements give true.
            for (int i = 0; i < _nelems - 1 && ret; i++)
                ret = (dynamic)_values[i] <= _values[i + 1];

            return ret;
        }
        #endregion

        #region helpers
        /// <summary>
        /// At most one loop runs: 3 to 5 calls AddElement(3), AddElement(4); 4 to 2 calls
        /// RmElement(3) then RmElement(2), highest first so lower positions stay valid.
        /// </summary>
        private void AdjustElements(int new_nelems) {
            for (int i = 0; i < new_nelems - _nelems; i++)
                AddElement(_nelems + i);
            for (int i = 0; i < _nelems - new_nelems; i++)
                RmElement(_nelems - i - 1);
        }
        /// <summary>
        /// Also detaches the model, so the caller must assign _ls again.
        /// </summary>
        protected void ClearTreeview() {
            foreach (var treeViewColumn in _tv.Columns)
                _tv.RemoveColumn(treeViewColumn);

            _tv.Model = null;
        }
        #endregion

        #region edit start/stop handlers
        protected void EditStarted(object o, EditingStartedArgs args) {
            _editing = true;
        }
        protected void EditFinished(object o, EventArgs args) {
            _editing = false;
        }
        /// <summary>
        /// ConnectBefore runs this handler ahead of the widget's default leave handling.
        /// </summary>
        [ConnectBefore]
        protected void MouseLeft(object o, LeaveNotifyEventArgs args)
        {
            if (!_editing)
                _tv.Selection.UnselectAll();
        }
        #endregion

    }

    /// <summary>
    /// Fixed-size axis without a tree view (null is passed, with a cap of 255) that shows each
    /// value in its own label.
    /// </summary>
    public class PageAxis<T> : Axis
    {
        private T[] _values;
        List<Label> _labels;

        public T[] Values { get { return (T[])_values.Clone(); } }

        public PageAxis(AxisType type, T[] dflt_values,
                        string units, string name,
                        List<Label> labels,
                        string refname, Action<string, Axis> notify_fn)
            : base(type, dflt_values.Length, 255, units, name, null, refname, notify_fn)
        {
            // One label per value is required.
            if (dflt_values.Length != labels.Count)
                throw new ArgumentException("bad arguments in pageaxis constructor!");

            _values = (T[])dflt_values.Clone();
            _labels = labels;

            PopulateLabels();
        }

        void PopulateLabels() {
            for (int i = 0; i < _nelems; i++)
                _labels[i].Text = _values[i].ToString() + _units;
        }

        public override bool SetDimension(int nelems) { return false; }
    }

    /// <summary>
    /// One store row; column i of the view shows store column i.
    /// </summary>
    public class RowAxis<T> : Axis<T>
    {
        public RowAxis(AxisType type, T[] dflt_values, int max_nelems,
                       bool mutable_values, bool mutable_dimension,
                       string units, string name, Label label,
                       TreeView tv,
                       object min, object max,
                       string refname, Action<string, Axis> notify_fn)
            : base(type, dflt_values, max_nelems, mutable_values, mutable_dimension,
                   units, name, label, tv, min, max, refname, notify_fn)
        {
        }

        /// <summary>
        /// idx is captured by the edit closures and stored as the column title, from which
        /// RenderValue recovers the store column, so the title must stay the bare index.
        /// </summary>
        protected override void AddElement(int idx)
        {
            CellRendererText text_renderer = new CellRendererText();
            text_renderer.Editable = _mutable_values;
            text_renderer.Xalign = 0.5f;

            if (_mutable_values) {
                // Handlers run in connection order: the value is applied first, then the editing
                // flag is cleared.
                text_renderer.Edited += (sender, e) => ValueEdited(sender, e, _tv, idx);
                text_renderer.Edited += (sender, e) => EditFinished(sender, e);
                text_renderer.EditingStarted += EditStarted;
                text_renderer.EditingCanceled += EditFinished;
            }

            TreeViewColumn col = new TreeViewColumn();
            col.Title = idx.ToString();
            col.PackStart(text_renderer, false);
            col.SetCellDataFunc(text_renderer, RenderValue);

            col.Reorderable = false;
            col.Sizing = TreeViewColumnSizing.Fixed;
            col.FixedWidth = _cell_width_pts;

            _tv.AppendColumn(col);
        }
        protected override void RmElement(int idx) {
            // Removes by position, which matches the index because columns are appended in order
            // and removed from the end.
            _tv.RemoveColumn(_tv.Columns[idx]);
        }

        private void RenderValue(TreeViewColumn column, CellRenderer cell,
                                 TreeModel model, TreeIter iter)
        {
            int idx = Int32.Parse(column.Title);
            CellRendererText text_renderer = cell as CellRendererText;
            text_renderer.Visible = true;

            dynamic cell_val = (T)_ls.GetValue(iter, idx);
            // The previous value comes from _values, not the store; the first element is never
            // marked.
            T prev_val = idx > 0 ? _values[idx - 1] : default(T);

            // Equal neighbours pass; 1.5 followed by 1.2 draws the second cell red.
            if (!(idx > 0 && cell_val < prev_val))
            {
                // Editable cells are black, read-only ones dark grey.
                text_renderer.Foreground = _mutable_values ? "black" : "darkgrey";
                text_renderer.Weight = 800;
            }
            else {
                text_renderer.Foreground = "red";
                text_renderer.Weight = 800;
            }

            // stupid hack to get the fucking decimal point to show
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
            text_renderer.Text = cell_val.ToString();
            // Restored right after formatting so only this ToString runs under en-US.
            System.Globalization.CultureInfo.CurrentCulture = ci;
        }

        /// <summary>
        /// args.Path names the single store row; the element comes from the captured col_idx.
        /// </summary>
        private void ValueEdited(object o, EditedArgs args, TreeView tv, int col_idx)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            // en-US makes ChangeType read "2.5" with a point; the finally restores the culture on
            // every exit, including the early return and uncaught exceptions.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
            try
            {
                TreePath path = new TreePath(args.Path);
                _ls.GetIter(out TreeIter iter, path);
                string new_txt = args.NewText;

                try
                {
                    T new_val = (T)ChangeType(new_txt, typeof(T));

                    // Out-of-range input is only logged: array and store keep the old value and
                    // nothing is notified.
                    if (!_range.Contains(new_val)) {
                        Console.WriteLine("Out of range!");
                        return;
                    }

                    // Array and store are written together so RenderValue, Valid and Values agree.
                    _values[col_idx] = new_val;
                    _ls.SetValue(iter, col_idx, new_val);
                    _tv.Selection.UnselectAll();
                    // Notification happens only after a successful write.
                    _notify_fn(_refname, this);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) {
                    Console.WriteLine("Invalid entry! \"" + new_txt + "\":" + e.ToString());
                }
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = ci; }
        }

        /// <summary>
        /// Builds a new store each call with _nelems columns of T and one row, truncated or padded
        /// with default(T).
        /// </summary>
        protected override void SetValuesInternal(T[] values) {
            Type[] ts = new Type[_nelems].Select(_ => typeof(T)).ToArray();
            _ls = new ListStore(ts);

            T[] copy = (T[])values.Clone();
            Array.Resize<T>(ref copy, _nelems);

            _ls.AppendValues(copy.Cast<object>().ToArray());
        }
    }

    /// <summary>
    /// One store column; each row is one element.
    /// </summary>
    public class ColAxis<T> : Axis<T>
    {
        public ColAxis(AxisType type, T[] dflt_values, int max_nelems,
                       bool mutable_values, bool mutable_dimension,
                       string units, string name, Label label,
                       TreeView tv,
                       object min, object max,
                       string refname, Action<string, Axis> notify_fn)
            : base(type, dflt_values, max_nelems, mutable_values, mutable_dimension,
                   units, name, label, tv, min, max, refname, notify_fn)
        {
        }

        protected override void AddElement(int idx)
        {
            // Only the first call builds the shared column; later indices return at once. The
            // captured idx is therefore the first index, so ValueEdited takes the element from the
            // edited row instead.
            if (_tv.Columns.Length != 0) { return; }

            CellRendererText text_renderer = new CellRendererText();
            text_renderer.Editable = _mutable_values;
            text_renderer.Xalign = 0.5f;

            if (_mutable_values) {
                text_renderer.Edited += (sender, e) => ValueEdited(sender, e, _tv, idx);
                text_renderer.Edited += (sender, e) => EditFinished(sender, e);
                text_renderer.EditingStarted += EditStarted;
                text_renderer.EditingCanceled += EditFinished;
            }

            TreeViewColumn col = new TreeViewColumn();
            col.Title = idx.ToString();
            col.PackStart(text_renderer, false);
            col.SetCellDataFunc(text_renderer, RenderValue);

            col.Reorderable = false;
            col.Sizing = TreeViewColumnSizing.Fixed;
            col.FixedWidth = _cell_width_pts;

            _tv.AppendColumn(col);
        }
        /// <summary>
        /// Nothing to remove here: rows disappear when SetValuesInternal refills the store at the
        /// new count.
        /// </summary>
        protected override void RmElement(int idx)
        {
        }

        private void RenderValue(TreeViewColumn column, CellRenderer cell,
                                 TreeModel model, TreeIter iter)
        {
            CellRendererText text_renderer = cell as CellRendererText;
            text_renderer.Visible = true;
            dynamic cell_val = (T)_ls.GetValue(iter, 0);
            // The element index is the row's position in the store.
            int idx = _ls.GetPath(iter).Indices[0];
            T prev_val = idx > 0 ? _values[idx - 1] : default(T);

            if (!(idx > 0 && cell_val < prev_val))
            {
                text_renderer.Foreground = _mutable_values ? "black" : "darkgrey";
                text_renderer.Weight = 800;
            }
            else {
                text_renderer.Foreground = "red";
                text_renderer.Weight = 800;
            }

            // stupid hack to get the fucking decimal point to show
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
            text_renderer.Text = cell_val.ToString();
            System.Globalization.CultureInfo.CurrentCulture = ci;
        }

        private void ValueEdited(object o, EditedArgs args, TreeView tv, int col_idx)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
            try {
                TreePath path = new TreePath(args.Path);
                _ls.GetIter(out TreeIter iter, path);
                string new_txt = args.NewText;

                try
                {
                    T new_val = (T)ChangeType(new_txt, typeof(T));

                    if (!_range.Contains(new_val)) {
                        Console.WriteLine("Out of range!");
                        return;
                    }

                    // Element index from the edited row path; col_idx is not used.
                    _values[path.Indices[0]] = new_val;
                    _ls.SetValue(iter, 0, new_val);
                    _tv.Selection.UnselectAll();
                    _notify_fn(_refname, this);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) {
                    Console.WriteLine("Invalid entry! \"" + new_txt + "\":" + e.ToString());
                }
            }
            finally {
                // Redraws the whole view after any edit so the next row, whose red marking depends
                // on this value, is refreshed too.
                _tv.QueueDraw();
                System.Globalization.CultureInfo.CurrentCulture = ci;
            }
        }

        /// <summary>
        /// Keeps the same store object and refills it, one row per element, padded with default(T)
        /// to _nelems.
        /// </summary>
        protected override void SetValuesInternal(T[] values) {
            if (_ls == null) {
                _ls = new ListStore(typeof(T));
            }
            else {
                _ls.Clear();
            }
            
            T[] copy = (T[])values.Clone();
            Array.Resize<T>(ref copy, _nelems);

            foreach (T val in copy)
                _ls.AppendValues(val);
        }
    }
}
