public partial class MainWindow : Gtk.Window
{
    private enum PNGSource
    {
        Scatter = 0,
        Scope,
        LongTerm,
        /// <summary>
        /// Num comes after the last real source, so its value 3 is the number of sources.
        /// </summary>
        Num
    };

}
