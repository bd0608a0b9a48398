using System;

using Gtk;

namespace InsightConfig
{
    /// <summary>
    /// What every axis shares whatever its element type: its size, its names, the view that shows
    /// it (none for a page axis) and who is told when one of its values is edited.
    /// </summary>
    public abstract class Axis
    {
        #region members
        protected AxisType _type;
        protected int _nelems;
        protected int _max_nelems;
        protected string _units;
        protected string _name;
        protected TreeView _tv;
        protected int _cell_width_pts = 64;
        protected Action<string, Axis> _notify_fn;
        protected string _refname;
        #endregion

        #region constructors
        public Axis(AxisType type, int nelems, int max_nelems, string units, string name,
                    TreeView tv, string refname, Action<string, Axis> notify_fn)
        {
            _type = type;
            _nelems = nelems;
            _max_nelems = max_nelems;
            _units = units;
            _name = name;
            _tv = tv;
            _refname = refname;
            _notify_fn = notify_fn;
        }
        #endregion

        #region abstract methods
        public abstract bool SetDimension(int nelems);
        #endregion
    }
}
