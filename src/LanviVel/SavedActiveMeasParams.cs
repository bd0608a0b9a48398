using System;
using System.Collections.Generic;
using Gtk;

namespace LanviVel
{
	/* Class for saving and restoring the list of active measurements */
	public class SavedActiveMeasParams
  {
		/// <summary>
		/// Left null by the constructor. It is filled in by whoever builds or deserialises the
		/// object.
		/// </summary>
		public List<ActiveMeasurement> Measurements;

		public SavedActiveMeasParams ()
		{
		}
	}

	public class ActiveMeasurement
	{
		public String Name{get; set;}
		public int GDPort{get; set;}
		
		public ActiveMeasurement ()
		{
		}
	}
}
