/*
 * Builds GTK file-type filters and runs a modal open or save file chooser that remembers the last
 * folder used. Every selector overload funnels into GetFileNameSelector. That method starts the
 * dialog in the folder stored under a registry key and writes the folder back to that key only
 * when the user accepts. The filter helpers all go through MakeFileFilter, which labels each
 * filter with its extension and matches files by that extension.
 */
using System;
using System.Collections.Generic;
using Gtk;

using Insight;

namespace LanviVel
{
	public static class Files
	{
		const String last_dir_reg_key = "Last File Dir";
		
		public static Gtk.FileFilter MakeFileFilter(String descr, String extension)
		{
			Gtk.FileFilter f = new Gtk.FileFilter();
			
			f.Name = descr + " (." + extension + ")";
			f.AddPattern ("*." + extension);
			
			return f;
		}

		public static Gtk.FileFilter MakePngFileFilter()
		{
			return MakeFileFilter ("PNG files", "png");
		}

		public static Gtk.FileFilter MakeCfgFileFilter()
		{
			return MakeFileFilter ("Gate drive configuration files", "cfg");
		}
		
		public static Gtk.FileFilter MakeAllFilesFilter()
		{
			// MakeFileFilter yields the pattern *.*, which only matches names containing a dot, so
			// a bare * is added to also match files without an extension.
			Gtk.FileFilter f = MakeFileFilter ("All files", "*");
			f.AddPattern ("*");
			return f;
		}
		
		public static Gtk.FileFilter MakePulFileFilter()
		{
			return MakeFileFilter ("Pulse configuration files", "pul");
		}

		public static Gtk.FileFilter MakeWspFileFilter()
		{
			return MakeFileFilter ("Configurator workspace files", "wsp");
		}

		public static Gtk.FileFilter MakeBinFileFilter()
		{
			return MakeFileFilter ("Binary files", "bin");
		}

		public static Gtk.FileFilter MakePkgFileFilter()
		{
			return MakeFileFilter ("Firmware package files", "pkg");
		}

		public static Gtk.FileFilter MakeLogFileFilter()
		{
			return MakeFileFilter ("Measurements log files", "log");
		}

		public static Gtk.FileFilter MakeTxtFileFilter()
		{
			return MakeFileFilter ("Text files", "txt");
		}
		
		public static Gtk.FileFilter MakeCsvFileFilter()
		{
			return MakeFileFilter ("Comma-separated value files", "csv");
		}

		public static Gtk.FileFilter MakeMesFileFilter()
		{
			return MakeFileFilter ("Measurement configuration files", "mes");
		}

		public static Gtk.FileFilter MakeXmlFileFilter()
		{
			return MakeFileFilter ("XML files", "xml");
		}

		public static Gtk.FileFilter MakeUfmFileFilter()
		{
			return MakeFileFilter ("User-Flash Memory files", "ufm");
		}
		

		public static String GetOpenFileNameSelector(String descr)
		{
			List<Gtk.FileFilter> filters = new List<Gtk.FileFilter>();
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Open, null);
		}

		public static String GetSaveFileNameSelector(String descr)
		{
			List<Gtk.FileFilter> filters = new List<Gtk.FileFilter>();
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Save, null);
		}

		public static String GetOpenFileNameSelector(String descr, Gtk.FileFilter filter)
		{
			List<Gtk.FileFilter> filters = new List<Gtk.FileFilter>();
			filters.Add (filter);
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Open, filters);
		}

		public static String GetSaveFileNameSelector(String descr, Gtk.FileFilter filter)
		{
			List<Gtk.FileFilter> filters = new List<Gtk.FileFilter>();
			filters.Add (filter);
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Save, filters);
		}

		/// <summary>
		/// The All-files filter is appended to the caller's own list, so this call changes that
		/// list, and passing the same list again adds a second copy.
		/// </summary>
		public static String GetOpenFileNameSelector(String descr, List<Gtk.FileFilter> filters)
		{
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Open, filters);
		}

		public static String GetSaveFileNameSelector(String descr, List<Gtk.FileFilter> filters)
		{
			filters.Add (MakeAllFilesFilter());
			return GetFileNameSelector (descr, FileChooserAction.Save, filters);
		}
		
		public static String GetFileNameSelector (String descr,
		                                          FileChooserAction action,
		                                          List<Gtk.FileFilter> filters)
		{
			String ret = null;
			// Button text for the accept action: Open for FileChooserAction.Open, Save for every
			// other action.
			String act = (action == FileChooserAction.Open) ? "Open" : "Save";
			
			Insight.PIAdapter.Instance.UserActiveOnGUI();
			
			/* Check the registry for the last file dir used, and start the file
			 * selector there if we have one */
			
			Registry.ReadKey (last_dir_reg_key, out String last_dir);
			
			FileChooserDialog fsd = new FileChooserDialog (descr, null, action,
		       "Cancel", ResponseType.Cancel, act, ResponseType.Accept);
			
			if (!String.IsNullOrEmpty (last_dir))
				fsd.SetCurrentFolder (last_dir);

			if (filters != null) {
			  foreach (Gtk.FileFilter f in filters)
				  fsd.AddFilter (f);
			}
			    
			// Asks the user for confirmation before a Save overwrites an existing file.
			fsd.DoOverwriteConfirmation = true;
			
			// Run blocks until the dialog closes. ret stays null on Cancel or any other response,
			// and that null is what callers get back. The folder is saved only on accept, so a
			// cancelled dialog leaves the remembered folder unchanged.
			if (fsd.Run() == (int) ResponseType.Accept) {
				ret = fsd.Filename;
				
				/* Save off the file dir we last used */
				if (fsd.CurrentFolder != null)
					Registry.WriteKey (last_dir_reg_key, fsd.CurrentFolder);
			}
			
			fsd.Visible = false;
			// The dialog is hidden and destroyed on every path, including cancel, so no window is
			// left behind between calls.
			fsd.Destroy();

			return ret;
		}
	}
}
