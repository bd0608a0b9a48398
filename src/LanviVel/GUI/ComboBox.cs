/*
 * Selects the first combo box entry whose column-0 string equals label by setting its iterator;
 * when no entry matches, it returns false and leaves the selection as it was.
 */
namespace LanviVel.GUI
{
    public static class ComboBox
    {

        public static bool SetActive(Gtk.ComboBox box, string label)
        {
            Gtk.TreeIter itr;
            Gtk.TreeModel _mod = box.Model;
            _mod.GetIterFirst(out itr);
            for (int i = 0; i < _mod.IterNChildren(); i++)
            {
                if ((string)_mod.GetValue(itr, 0) == label)
                {
                    box.SetActiveIter(itr);
                    return true;
                }
                _mod.IterNext(ref itr);
            }
            return false;
        }

    }
}
