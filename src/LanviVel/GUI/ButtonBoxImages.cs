/*
 * Holds eight GTK images, an active and an inactive variant for each of four indicators. They are
 * set once through the constructor and are read-only afterwards. Nothing here chooses between the
 * variants, so callers pick the property that matches the current state.
 */
using Gtk;

namespace LanviVel.GUI
{
    public class ButtonBoxImages
    {
        public Image AdapterActive {get; private set;} = null;
        public Image AdapterInactive {get; private set;} = null;
        public Image EvalBoardActive { get; private set;} = null;
        public Image EvalBoardInactive { get; private set; } = null;
        public Image GDActive { get; private set; } = null;
        public Image GDInactive { get; private set; } = null;
        public Image GDWarnActive { get; private set; } = null;
        public Image GDWarnInactive { get; private set; } = null;
        /// <summary>
        /// Each argument is stored as given with no null check, so an image passed as null stays
        /// null in its property.
        /// </summary>
        public ButtonBoxImages(Image adapter_active,
                               Image adapter_inactive,
                               Image evalboard_active,
                               Image evalboard_inactive,
                               Image gd_active,
                               Image gd_inactive,
                               Image gd_warn_active,
                               Image gd_warn_inactive)
        {
            AdapterActive = adapter_active;
            AdapterInactive = adapter_inactive;
            EvalBoardActive = evalboard_active;
            EvalBoardInactive = evalboard_inactive;
            GDActive = gd_active;
            GDInactive = gd_inactive;
            GDWarnActive = gd_warn_active;
            GDWarnInactive = gd_warn_inactive;
        }

    }
}
