using System;

namespace Insight
{
    /// <summary>
    /// A file could not be opened, read or written. The message is the one of the underlying
    /// error, shown to the user as is.
    /// </summary>
    public class FileAccessException : Exception
    {
        public FileAccessException(string message)
            : base(message)
        {
        }
    }
}
