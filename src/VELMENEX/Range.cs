/*
 * Inclusive bounds compared through dynamic, so the operators resolve at runtime for T.
 */
using System;
using System.Linq;

namespace VELMENEX
{
	public class Range<T> {

		public dynamic Min { get; private set; }

		public dynamic Max { get; private set; }

		public Range (T min, T max) {
			this.Min = min;
			this.Max = max;
		}

		public T Clip (T v) {
			// With Min 0 and Max 10, a value of 12 becomes 10 and -3 becomes 0.
			if (v > this.Max) {
				v = (T)this.Max;
			} else {
				if (v < this.Min) {
					v = (T)this.Min;
				}
			}
			return v;
		}

		public void Clip (T[] vs) {
			for (int i = 0; i < vs.Count (); i++) {
				vs [i] = this.Clip (vs [i]);
			}
		}

		public bool Contains (T v) {
			dynamic withmin = v >= this.Min;
			return withmin && (v <= this.Max);
		}
	}
}
