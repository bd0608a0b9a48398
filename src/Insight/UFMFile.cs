/*
 * Holds a file type and an optional byte buffer. The base class reports zero length and address
 * and is never valid; subclasses override these.
 */
namespace Insight
{
    public class UFMFile
    {
        public FSFileType Type { get; private set; }

        protected byte[] _content;

        public UFMFile(FSFileType type)
        {
            Type = type;
            _content = null;
        }

        /// <summary>
        /// Returns false when no content has been set, which is the state the constructor leaves.
        /// </summary>
        public bool GetContent(out byte[] content)
        {
            content = _content;
            return (content != null);
        }

        public virtual int GetLength()
        {
            return 0;
        }

        public virtual int GetAddress()
        {
            return 0;
        }

        public virtual bool Valid()
        {
            return false;
        }
    }
}
