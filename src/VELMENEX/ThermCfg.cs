/*
 * Thermistor settings that cannot change after construction. Each subclass constructor fixes Type,
 * so it always matches the runtime class: NTCThermCfg uses ThermNTC and PTCThermCfg uses ThermPTC.
 * Each subclass adds its own integer and float constants.
 */
using System;

namespace VELMENEX
{
	public abstract class ThermCfg {

		public ThermType Type { get; private set; }

		public ThermCfg (ThermType type) {
			this.Type = type;
		}
	}

	public class NTCThermCfg : ThermCfg {

		public int Beta { get; private set; }

		public int R25C { get; private set; }

		/// <summary>
		/// The NTC variant keeps only Beta and R25C.
		/// </summary>
		public NTCThermCfg (int beta, int r25c) : base (ThermType.ThermNTC) {
			this.Beta = beta;
			this.R25C = r25c;
		}
	}

	public class PTCThermCfg : ThermCfg {

		public int TRef { get; private set; }

		public int RRef { get; private set; }

		public float A { get; private set; }

		public float B { get; private set; }

		public PTCThermCfg (int tref, int rref, float a, float b) :
				base (ThermType.ThermPTC) {
			this.TRef = tref;
			this.RRef = rref;
			this.A = a;
			this.B = b;
		}
	}
}
