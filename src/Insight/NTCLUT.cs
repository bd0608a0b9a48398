using System;
using Gtk;

namespace Insight
{
	public class NTCLUT
	{
		/* Kelvin to degC correction factor, i.e. degC = Kelvin - k */
		private const double k = 273.16;

	    /* A look-up table of temperature to resistance values in NTC thermistor  */

		/* Series sorted by decreasing temperture index so that the highest resistance comes first.
		 * Unit is Ohm scaled up by x32, i.e a value of 5000 will be stored in Resistances[] as
		 * (5000 * 32) = 160000 */
		public int[] Resistances {get; private set;}
		
		/* Series sorted by decreasing temperture index so that the highest temp comes first.
		 * Unit is scaled up by x16 deg C, i.e a temperature T in °C will be (int) (T * 16). */
		public int[] Temps {get; private set;}
		
		/* Resistance at 25°C. R25 = RT / exp (B * (1/T - 1/298.16)), where T = t + k and RT is 
		 * resistance at temperature T */
		public int R25 {get; private set;}
		
		/* Temperature constant of thermistor in Kelvin */
		public int B {get; private set;}
		
		/* Is this a valid LUT? */
		public bool Valid {get; private set;}
		
		/* Number of elements in LUT */
		public int NElems {get; private set;}

		/* Initialise an empty LUT */
		public NTCLUT ()
		{
			Valid = false;
			NElems = 0;
			R25 = 0;
			B = 0;
		}
		
		/* Initialise a LUT from gate drive buffer */
		public NTCLUT (int[] resistances, int[] temps, int nelems)
		{
			Resistances = resistances;
			Temps = temps;
			NElems = nelems;
			
			if ((nelems < 2)
				|| (resistances.Length < nelems)
				|| (temps.Length < nelems)) 
			{
				Valid = false;
			} else {
				Valid = true;
				// B is taken from the first two entries only, and R25 from the first entry. B must
				// be assigned before CalcR25 runs, because CalcR25 reads the B property.
				B = CalcB(Temps[0], Temps[1], Resistances[0], Resistances[1]);
				R25 = CalcR25(Temps[0], Resistances[0]);
			}
		}
		
		/* Generate a NTC LUT using B, 25 deg res and the given temperatures in °C */
		public NTCLUT (int b, int r25, double[] temps)
		{
			int i = 0;
			
			Temps = new int[temps.Length];
			Resistances = new int[temps.Length];
			
			B = b;
			R25 = r25;
			NElems = temps.Length;
			
			foreach (double t in temps) {		
				// Truncated towards zero, not rounded. For example, 25.3°C * 16 = 404.8 is stored
				// as 404.
				Temps[i] = (int)(t * 16);

				// On failure, Valid goes false and the entries after this one stay 0, while NElems
				// still reports the full input length.
				if (!ResistanceAtTemp(t, out Resistances[i])) {
					Valid = false;
					return;
				}

				i++;
			}
			
			Valid = true;
		}

		public void Print()
		{
			Console.WriteLine ("NTC LUT:");
			
			if (!Valid) {
				Console.WriteLine ("  Is invalid.");
				return;
			}
			
			Console.WriteLine ("NElems: " + NElems.ToString ());
			Console.WriteLine ("B     : " + B.ToString ());
			Console.WriteLine ("R25   : " + R25.ToString ());

			for (int i=0; i<NElems; i++) {
				// Stored values are divided back by 16 and 32 to print °C and Ohm.
				Console.WriteLine ("      " + ((float)Temps[i] / 16d).ToString() + "C \t" + ((float)Resistances[i] / 32d).ToString ());
			}
		}

		public string AsString ()
		{
			string ret = "";
			
			if (Valid) {
				for (int i=0; i < NElems; i++) {
		      ret += String.Format ("  {0,6:N2}C\t-->\t{1,12:N2}Ω", (float)Temps[i] / 16d, (float)Resistances[i] / 32d);
					ret += Environment.NewLine;
				}
			}
			
			return ret;
		}

		/// <summary>
		/// Replaces the whole buffer contents. When highlight is true, the buffer's tag table must
		/// already hold a tag named "new_r".
		/// </summary>
		public void AsString (TextBuffer buf, bool highlight)
		{
      TextIter iter;
			
			buf.Clear();

      iter = buf.StartIter;

			/* Write a header */
      buf.Insert (ref iter, Environment.NewLine);
      buf.Insert (ref iter, " Temperature vs Resistance values" + Environment.NewLine);
      buf.Insert (ref iter, " --------------------------------" + Environment.NewLine);

			if (Valid) {
				for (int i=0; i < NElems; i++) {					
          buf.Insert (ref iter, String.Format ("   {0,6:N2}C  -->  ", (float)Temps[i] / 16d));
	        if (highlight) {
	            buf.InsertWithTagsByName (ref iter,
	                                String.Format ("{0,12:N2}Ω", (float)Resistances[i] / 32d),
	                                             "new_r");
				   	} else {
	           buf.Insert (ref iter, String.Format ("{0,12:N2}Ω", (float)Resistances[i] / 32d));
					}
        	buf.Insert (ref iter, Environment.NewLine);
			  }
			}
		}
		
		/// <summary>
		/// Returns the resistance in Ohm x32, rounded to nearest. It returns false when the value
		/// cannot be held in an int.
		/// </summary>
		private bool ResistanceAtTemp (double t, out int r)
		{
			double T = t + NTCLUT.k;
			double T25 = 298.16;
			double tmp;
		  double x;

			if (T == T25) {				
				r = (int) (R25 * 32 + 0.5);
				return true;
			}
			
			// Since B / (T*T25/(T-T25)) = B*(1/T25 - 1/T), R = R25 * exp(B*(1/T - 1/T25)). For
			// example, with B = 3000, R25 = 10000 and t = 50°C (T = 323.16), R is about 4591 Ohm
			// and is stored as about 146925.
			tmp = System.Math.Pow (Math.E, (double)B / (T * T25 / (T - T25)));
			x = ((double)R25 / tmp * 32) + 0.5;

			/* If we are close to integer overflow, then we won't be able to convert x into an
			 * integer, this is a sign that our temperature is too low for the B and R25 that
			 * has been specified for this resistance. Return false in that case.
			 * Number 2,147,483,647 is 2^31-1, max integer value */
			if (x > 2147483647) {
				r = -1;
				return false;
			}

			r = (int)x;
			
		  return true;
		}
		
		/* Calculate temperature constant from two known temps and resistances */
		private int CalcB(int t1, int t2, int r1, int r2)
		{
			double T1, T2;
			double R1, R2;
			
			/* Convert series to Kelvin */
      T1 = ((double)t1 / 16) + NTCLUT.k;
      T2 = ((double)t2 / 16) + NTCLUT.k;

			/* Convert resistances to Ohms */
      R1 = (double)r1 / 32;
      R2 = (double)r2 / 32;

      return CalcB (T1, T2, R1, R2);
		}
		
		/// <summary>
		/// B = ln(R1/R2) / (1/T1 - 1/T2), with temperatures in Kelvin, rounded to the nearest
		/// integer.
		/// </summary>
		private int CalcB(double t1, double t2, double r1, double r2)
		{			
			/* Calculate B */
      return (int)((Math.Log (r1/r2) / ((1.0/t1) - (1.0/t2)))+0.5);
		}
		
		private int CalcR25(int t, int r)
		{
			double T, R;
			
			/* Convert series to Kelvin */
			T = ((double)t / 16) + NTCLUT.k;
			
			/* Convert resistance to Ohms  */
			R = (double)r / 32;

	    return CalcR25 (T, R);
		}
		
		/// <summary>
		/// Inverse of the lookup formula: R25 = R / exp(B*(1/T - 1/T25)), using the current value
		/// of B.
		/// </summary>
		private int CalcR25(double t, double r)
		{
			double T25 = 298.16;
			
	    /* Calculate R25 */
	    return (int)((r / Math.Pow (Math.E, (double)B * ((1.0/t) - (1.0/T25)))) + 0.5);
	  }
	}
}
