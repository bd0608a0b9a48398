/*
 * Bundles the scope, IR sensor, long-term and scatter view options into one object for XML
 * serialization.
 */
using System;
using System.Xml.Serialization;
using Gtk;

namespace LanviVel
{
  [System.Serializable]
  public class VisualisationOptions
  {
    /// <summary>
    /// XmlSerializer writes and reads public read-write properties, so each option set round-trips
    /// under its property name.
    /// </summary>
    public IV.ScopeOptions ScopeOptions {get; set;}
    public IV.IRSensorOptions IRSensorOptions {get; set;}
    public IV.LongTermOptions LTOptions {get; set;}
    public IV.ScatOptions ScatterOptions {get; set;}
    
    /* Needed for 'de-serialization' operator */
    VisualisationOptions () {}

    public VisualisationOptions (IV.ScopeOptions scope_options,
                                IV.IRSensorOptions ir_sensor_options,
                                IV.LongTermOptions lt_options, 
                                IV.ScatOptions scatter_options) {
      ScopeOptions = scope_options;
      IRSensorOptions = ir_sensor_options;
      LTOptions = lt_options;
      ScatterOptions = scatter_options;
    }
  }
}
