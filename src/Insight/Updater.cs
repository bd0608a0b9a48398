/*
 * Base for per-file flashing steps; the connection and file are fixed at construction.
 */
namespace Insight
{
    public abstract class Updater
    {
        public abstract bool Do();

        public Updater(SCPI.Connection conn, UpdateFile file)
        {
			_conn = conn;
            _file = file;
        }

        protected SCPI.Connection _conn;
        protected UpdateFile _file;
    }
}
