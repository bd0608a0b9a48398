using System;
using System.Collections.Generic;
using Gtk;

using Insight;
using static Insight.Event;
using LanviVel.GUI;

namespace LanviVel
{
  /* List class for storing Do / Redo actions */
  public class Changes
  {
    /// <summary>
    /// The top of each stack is the next change to undo or redo. The redo stack is non-empty only
    /// after Undo, and any new Do empties it.
    /// </summary>
    Stack<Change> _undo_stack;
    Stack<Change> _redo_stack;
    
    Values _on_do_event;
    Values _on_undo_event;
    Values _on_redo_event;
    
    bool _do_events;

    private object _lock = new object ();

    public int UndoCount
    {
      get {
        return _undo_stack.Count;
      }
    }
    
    public int RedoCount
    {
      get {
        return _redo_stack.Count;
      }
    }

    /* No events version of the list */
    public Changes ()
    {
      _undo_stack = new Stack<Change>();
      _redo_stack = new Stack<Change>();
      _do_events = false;
    }

    /* Constructor with specified events */
    public Changes (Values on_do_event, Values on_undo_event, Values on_redo_event)
    {
      _undo_stack = new Stack<Change>();
      _redo_stack = new Stack<Change>();
      
      _on_undo_event = on_undo_event;
      _on_redo_event = on_redo_event;
      _on_do_event = on_do_event;
      _do_events = true;
    }

    /* Run a change object, and push it (shove it) on to a list of things that have been done */
    public void Do (Change ch)
    {
      // The change runs before it is pushed. If Do throws, nothing is recorded and the redo stack
      // is kept. The bool that Do returns is ignored, so a change is recorded even when it reports
      // false.
      lock (_lock) {
        ch.Do();
        _undo_stack.Push(ch);
        // Redo entries were based on the state before this change, so they are dropped.
        _redo_stack.Clear();
        
        // Events are raised while the lock is held. Another thread calling Do, Undo or Redo waits
        // until the handler returns.
        if (_do_events)
          RaiseEvent (_on_do_event, ch.DoDescription());
      }
    }

    /* Undo the change object at the head of the list of done actions, move the change object to
     * the list of things that have been undone (this second list is flushed if another 'Do' is initiated). */
    public bool Undo()
    {
      lock (_lock) {
        if (UndoCount > 0) {
          Change c = _undo_stack.Pop();
          // The change is already popped. If Undo throws, it ends up on neither stack.
          c.Undo();
          _redo_stack.Push(c);
          
          if (_do_events)
            RaiseEvent (_on_undo_event, c.UndoDescription());
          
          return true;
        }
      }
      
      return false;
    }

    /* Redo a change (Do) that has been undone (placed on the redo stack after being undone) */
    public bool Redo()
    {
      lock (_lock) {
        if (RedoCount > 0) {
          Change c = _redo_stack.Pop();
          // As in Undo: if Do throws, the popped change is lost from both stacks.
          c.Do();
          _undo_stack.Push(c);
          
          if (_do_events)
            RaiseEvent (_on_redo_event, c.DoDescription());
          
          return true;
        }
      }
      
      return false;
    }

    /* Clear both Redo and Undo stacks  */
    public void Clear()
    {
      lock (_lock) {
        _redo_stack.Clear();
        _undo_stack.Clear();
      }
    }
    
    /* Peek at the next change on the undo stack */
    public Change PeekNextUndoChange()
    {
      // The peek and description methods do not take the lock.
      if (_undo_stack.Count > 0)
        return _undo_stack.Peek();
      
      return null;
    }

    /* Peek at next change on the redo stack */
    public Change PeekNextRedoChange()
    {
      if (_redo_stack.Count > 0)
        return _redo_stack.Peek();
      
      return null;
    }

    /* Peek at next description on the undo stack */
    public String NextUndoDescription()
    {
      // Uses Description(), not UndoDescription(), prefixed with the verb.
      if (_undo_stack.Count > 0)
        return "Undo " + _undo_stack.Peek().Description();
      
      return "";
    }

    /* Peek at next description on the redo stack */
    public String NextRedoDescription()
    {
      if (_redo_stack.Count > 0)
        return "Redo " + _redo_stack.Peek().Description();
      
      return "";
    }
  }

  /* Abstract class describing something that can be done and undone, e.g.
   * a change to a parameter, or pasting of a template */
  public abstract class Change
  {
    /* Implement all of these in derived classes */
    public abstract String Description();

    public abstract String DoDescription();
    public abstract String UndoDescription();

    public abstract bool Do();
    public abstract bool Undo();
    
    public Change() {}
  }

  /* Modify a parameter value, operates on a given Gtk.TreeView instance */
  public class EditParamChange : Change
  {
    TreeView _tv;

    String _descr;
    String _old_value;
    String _new_value;
    
    String _disp_old_value;
    String _disp_new_value;

    /// <summary>
    /// Finds the row by description and throws if it is absent. For combo parameters, the values
    /// are truncated to int keys. A new value with no matching entry throws KeyNotFoundException,
    /// while an old one is shown as "Invalid".
    /// </summary>
    public EditParamChange(TreeView tv, String descr, double old_value, double new_value)
    {
      TreeIter iter = new TreeIter();
      
      _tv = tv;
      _descr = descr;
      
      if (!CfgTreeView.FindEntryByDescr (_tv.Model, _descr, out iter))
        /* Shouldn't happen, not the user's fault */
        throw new IndexOutOfRangeException ("Internal error");
      
      ConfigParameter cfg = (ConfigParameter) _tv.Model.GetValue (iter, (int) CfgTreeView.ListStoreIndices.ConfigParam);
      // A unit of " -" is shown as nothing.
      String units = (cfg.Units == " -") ? "" : cfg.Units;
      
      /* Special-case for enums - convert double values of enums into entry descriptions */
      if (cfg.Type == ConfigParameter.CfgParamType.Combo) {
        ComboCfg combos = (ComboCfg) _tv.Model.GetValue (iter, (int) CfgTreeView.ListStoreIndices.ComboObject);
        Dictionary<int, String> values = combos.EntriesNoUnits();

        /* Cope with old values where the equivalent enum entry doesn't exist */
        if (values.ContainsKey ((int) old_value))
          _disp_old_value = values[(int) old_value] + units;
        else {
          _disp_old_value = "Invalid";
        }

        _disp_new_value = values[(int) new_value] + units;
      } else {
        _disp_old_value = old_value.ToString() + units;
        _disp_new_value = new_value.ToString() + units;
      }
      
      // Column 1 stores values as text from ToString() in the current culture, not the display
      // form with units.
      _old_value = old_value.ToString();
      _new_value = new_value.ToString();
    }

    public override String Description()
    {
      return "\"" + _descr + "\" change from " + _disp_old_value + " to " + _disp_new_value;
    }
    
    public override String DoDescription()
    {
      return "Parameter \"" + _descr + "\" changed from " + _disp_old_value + " to " + _disp_new_value;
    }

    public override String UndoDescription()
    {
      return "Parameter \"" + _descr + "\" reverted to " + _disp_old_value;
    }
    
    public override bool Do()
    {
      TreeIter iter;

      // Looks up the row again by description on every call, instead of reusing an iterator from
      // the constructor.
      if (!CfgTreeView.FindEntryByDescr (_tv.Model, _descr, out iter))
        /* Shouldn't happen, not the user's fault */
        throw new IndexOutOfRangeException ("Internal error");

      _tv.Model.SetValue(iter, (int) CfgTreeView.ListStoreIndices.Value, _new_value);
      Console.WriteLine (DoDescription());
      return true;
    }

    public override bool Undo()
    {
      TreeIter iter;

      if (!CfgTreeView.FindEntryByDescr (_tv.Model, _descr, out iter))
        /* Shouldn't happen, not the user's fault */
        throw new IndexOutOfRangeException ("Internal error");

      _tv.Model.SetValue(iter, (int) CfgTreeView.ListStoreIndices.Value, _old_value);
      Console.WriteLine (UndoDescription());
      return true;
    }
  }
  
  /* Change FromFileCfgChange - just a wholecfgchange, but show on GUI that we reverted to 
   * load from file foo.cfg, along with description */
  public class FromFileCfgChange : Change
  {
    WholeCfgChange _ch;

    /// <summary>
    /// Behaves exactly as a WholeCfgChange, with texts that name the loaded file.
    /// </summary>
    public FromFileCfgChange(TreeView tv, GateDriveConfig old_cfg, GateDriveConfig new_cfg, String fn)
    {
      _ch = new WholeCfgChange (tv, old_cfg, new_cfg,
                "load configuration from \"" + fn + "\"",
                "Configuration loaded from \"" + fn + "\"",
                "Configuration load from \"" + fn + "\" reverted");
    }

    public override String Description()
    {
      return _ch.Description();
    }
    
    public override String DoDescription()
    {
      return _ch.DoDescription();
    }

    public override String UndoDescription()
    {
      return _ch.UndoDescription();
    }
    
    public override bool Do()
    {
      return _ch.Do();
    }

    public override bool Undo()
    {
      return _ch.Undo();
    }
  }

  /* Change several parameters in one go ( as a result of load from file, presumably) */
  public class WholeCfgChange : Change
  {
    TreeView _tv;
    GateDriveConfig _old_cfg;
    GateDriveConfig _new_cfg;

    String _descr;
    String _do_descr;
    String _undo_descr;

    public WholeCfgChange(TreeView tv, GateDriveConfig old_cfg, GateDriveConfig new_cfg,
      String descr, String do_descr, String undo_descr)
    {
      _tv = tv;
      _old_cfg = old_cfg;
      _new_cfg = new_cfg;
      
      _descr = descr;
      _do_descr = do_descr;
      _undo_descr = undo_descr;
    }

    public override String Description()
    {
      return _descr;
    }
    
    public override String DoDescription()
    {
      return _do_descr;
    }

    public override String UndoDescription()
    {
      return _undo_descr;
    }

    /// <summary>
    /// Only the tree view columns change. The gate drive itself is never touched here.
    /// </summary>
    public override bool Do()
    {
      /* Copy config into columns (we don't write this back to the gate drive, this is just a GUI thing) */
      CfgTreeView.UpdateFromCfg (_tv, _new_cfg);
      Console.WriteLine (DoDescription());
      return true;
    }

    public override bool Undo()
    {
      CfgTreeView.UpdateFromCfg (_tv, _old_cfg);
      Console.WriteLine (UndoDescription());
      return true;
    }
  }
  
  /* Write configuration to gate drive, this is an irreversible change, but allows us to
   * revert to the old parameter values display if required. I.e., it replaces
   * WriteCfgToGateDrive() and allows us to put up warnings after the event */
  public class CfgWriteChange : Change
  {
    TreeView _tv;
    GateDriveConfig _old_cfg;
    GateDriveConfig _new_cfg;
    GateDrive _gd;

    public CfgWriteChange(TreeView tv, GateDriveConfig old_cfg, GateDriveConfig new_cfg, GateDrive gd)
    {
      _tv = tv;
      _old_cfg = old_cfg;
      _new_cfg = new_cfg;
      _gd = gd;
    }

    public override String Description()
    {
      return "write configuration to gate drive \"" + _gd.SerialNumber + "\" on port " + _gd.PortNumber;
    }
    
    public override String DoDescription()
    {
      return "Configuration written to gate drive \"" + _gd.SerialNumber + "\" on port " + _gd.PortNumber;
    }

    public override String UndoDescription()
    {
      return "Old configuration restored to gate drive \"" + _gd.SerialNumber + "\" on port " + _gd.PortNumber;
    }

    /// <summary>
    /// Waits until a pending write has been taken up, meaning ConfigUpdated was cleared elsewhere.
    /// It then sets the flag again, so the next write waits for this one. There is no timeout.
    /// </summary>
    public override bool Do()
    {
      while (_gd.ConfigUpdated) ;
      
      _gd.SetConfig (_new_cfg);
      // The config must be set before InitGDFromFS, and the flag is raised only after both steps.
      PIAdapter.Instance.InitGDFromFS (_gd, false);
      _gd.ConfigUpdated = true;

      Console.WriteLine (DoDescription());
      
      /* Update tree view columns to show what we have written */
      CfgTreeView.UpdateBaseFromCfg (_tv, _new_cfg);

      return true;
    }

    /// <summary>
    /// Undo writes the old configuration to the drive again. It does not only restore the display.
    /// </summary>
    public override bool Undo()
    {
      while (_gd.ConfigUpdated) ;
      
      _gd.SetConfig (_old_cfg);
      PIAdapter.Instance.InitGDFromFS (_gd, false);
      _gd.ConfigUpdated = true;

      Console.WriteLine (UndoDescription());

      _old_cfg.Print();
      _new_cfg.Print();
      
      /* Update tree view columns to show what we have written */
      CfgTreeView.UpdateBaseFromCfg (_tv, _old_cfg);
      return true;
    }
  }
}
