/*
 * Holds the scatter plot's current, voltage and temperature ranges and its temperature source,
 * plus a change flag that a single read consumes. Set copies another instance into the existing
 * Range objects instead of replacing them.
 */
using System;

namespace LanviVel.IV
{
    [Serializable]
    public class ScatterOptions
    {
        /// <summary>
        /// The change flag is not serialized, so a deserialized instance starts with it cleared.
        /// </summary>
        [NonSerialized]
        private bool _changed;

        public Range RangeI {
            get;
            set;
        }

        public Range RangeVce {
            get;
            set;
        }

        public Range RangeTRef {
            get;
            set;
        }

        private ScatterTempSource _temp_source;

        public ScatterOptions() { }

        public ScatterOptions(Range range_i, Range range_vce, Range range_tref)
        {
            TempSource = ScatterTempSource.Estimate;
            RangeI = range_i;
            RangeVce = range_vce;
            RangeTRef = range_tref;
        }

        /// <summary>
        /// Copying into the existing Range instances keeps references already held elsewhere, such
        /// as those passed to the scatter displays, pointing at the updated values.
        /// </summary>
        public void Set(ScatterOptions options)
        {
            TempSource = options.TempSource;
            RangeI.Set(options.RangeI);
            RangeVce.Set(options.RangeVce);
            RangeTRef.Set(options.RangeTRef);
        }

        public ScatterTempSource TempSource
        {
            get { return _temp_source; }
            set { HasChanged = true; _temp_source = value; }
        }

        /// <summary>
        /// Reading returns true at most once per change, because the getter clears the flag. Each
        /// TempSource assignment sets it.
        /// </summary>
        public bool HasChanged
        {
            get {
                if(_changed) {
                    _changed = false;
                    return true;
                }
                return false;
            }
            set { _changed = value; }
        }
    }
}
