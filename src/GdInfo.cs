/*
 * Keeps the GUI state for one gate drive: a configuration tree model, a measurement model, change
 * tracking, the drive's event summary, a notebook view and toggle flags. The constructor fills
 * this state only for supported drives. A drive in its bootloader gets the bootloader page list
 * and no configuration model. UpdateCfgModel and UpdateNBView rebuild those parts from the drive's
 * current state and reuse the notebook stored by the constructor.
 */
using System.Collections.Generic;
using System.Timers;
using Gtk;

public class GdInfo
{
    public TreeModel CfgModel { get; private set; }
    public TreeModel MeasModel { get; set; }
    public LanviVel.Changes Changes { get; private set; }
    public Insight.GateDriveEventSummary EventSummary { get; set; }

    public LanviVel.GUI.NotebookView NBView { get; private set; }
    private Gtk.Notebook _nb;

    public Timer ToggleTimer { get; set; }
    public bool Toggle { get; set; }
    public bool ToggleDone { get; set; }
    public bool NewEventsSeen { get; set; }

    public GdInfo(Insight.GateDrive gd, Notebook nb, List<int> nb_pages, List<int> bld_nb_pages)
    {            
        if (!gd.Unsupported)
        {
            this.Changes = new LanviVel.Changes(
                Insight.Event.Values.CfgChanges_DO,
                Insight.Event.Values.CfgChanges_UNDO,
                Insight.Event.Values.CfgChanges_REDO);
                            
            this.EventSummary = gd.EventSummary;
            this.ToggleTimer = null;
            // _nb is assigned only for supported drives, and UpdateNBView passes this stored
            // notebook to every new view it builds.
            _nb = nb;

            if (gd.InBootloader)
            {
                // The first entry of the chosen page list becomes the starting page, so the list
                // must hold at least one entry.
                this.NBView = new LanviVel.GUI.NotebookView(_nb, bld_nb_pages, bld_nb_pages[0]);
            }
            else
            {
                this.NBView = new LanviVel.GUI.NotebookView(_nb, nb_pages, nb_pages[0]);
                LanviVel.GUI.CfgTreeView.TreeModelFromCfg(gd, out TreeModel temp);
                this.CfgModel = temp;
            }
        }
        
        // MeasModel starts null for every drive; callers fill it later through its public setter.
        this.MeasModel = null;                       
    }

    public void UpdateCfgModel(Insight.GateDrive gd)
    {
        if (!gd.InBootloader)
        {
            LanviVel.GUI.CfgTreeView.TreeModelFromCfg(gd, out TreeModel temp);
            this.CfgModel = temp;
        }
    }

    public void UpdateNBView(Insight.GateDrive gd, List<int> nb_pages, List<int> bld_nb_pages)
    {
        if (gd.InBootloader)
        {
            this.NBView = new LanviVel.GUI.NotebookView(_nb, bld_nb_pages, bld_nb_pages[0]);
        }
        else
        {
            this.NBView = new LanviVel.GUI.NotebookView(_nb, nb_pages, nb_pages[0]);
        }
    }
}
