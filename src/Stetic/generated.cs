/*
 * Supports the generated GUI code. Initialize only sets a flag on its first call. LoadIcon first
 * asks the widget for a stock icon, then loads the name from the default icon theme at the size's
 * width. If that throws, it tries again with "gtk-missing-image", and as a last step it draws a
 * placeholder. For any name, ActionGroups returns null.
 */
namespace Stetic {
	internal class Gui {
		private static bool initialized = false;
		
		internal static void Initialize (Gtk.Widget iconRenderer)
		{
			if ((!(Gui.initialized))) {
				Gui.initialized = true;
			}
		}
	}
	
	internal class IconLoader {
		
		public static Gdk.Pixbuf LoadIcon (Gtk.Widget widget, string name, Gtk.IconSize size)
		{
			Gdk.Pixbuf val = widget.RenderIcon (name, size, null);
			if ((val != null)) {
				return val;
			}
			else {
				int w;
				int h;
				// Only the width w is used afterwards, both for the theme lookup and for the
				// square placeholder.
				Gtk.Icon.SizeLookup (size, out w, out h);
				try {
					return Gtk.IconTheme.Default.LoadIcon (name, w, 0);
				}
				catch (System.Exception ) {
					// The recursion stops after one level because the retry uses the name that
					// this test excludes.
					if ((name != "gtk-missing-image")) {
						return LoadIcon (widget, "gtk-missing-image", size);
					}
					else {
						// The placeholder is a white w×w square with a black border and a red X;
						// for w = 16 the two strokes join (4,4) to (11,11) and (11,4) to (4,11).
						Gdk.Pixmap pmap = new Gdk.Pixmap (Gdk.Screen.Default.RootWindow, w, w);
						Gdk.GC gc = new Gdk.GC (pmap);
						gc.RgbFgColor = new Gdk.Color (255, 255, 255);
						pmap.DrawRectangle (gc, true, 0, 0, w, w);
						gc.RgbFgColor = new Gdk.Color (0, 0, 0);
						pmap.DrawRectangle (gc, false, 0, 0, (w - 1), (w - 1));
						gc.SetLineAttributes (3, Gdk.LineStyle.Solid, Gdk.CapStyle.Round, Gdk.JoinStyle.Round);
						gc.RgbFgColor = new Gdk.Color (255, 0, 0);
						pmap.DrawLine (gc, (w / 4), (w / 4), ((w - 1) 
										- (w / 4)), ((w - 1) 
										- (w / 4)));
						pmap.DrawLine (gc, ((w - 1) 
										- (w / 4)), (w / 4), (w / 4), ((w - 1) 
										- (w / 4)));
						return Gdk.Pixbuf.FromDrawable (pmap, pmap.Colormap, 0, 0, 0, 0, w, w);
					}
				}
			}
		}
	}
	
	internal class ActionGroups {
		
		public static Gtk.ActionGroup GetActionGroup (System.Type type)
		{
			return ActionGroups.GetActionGroup (type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
}
