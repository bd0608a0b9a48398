/*
 * Defines the result types that request decoders return, and each one can print its own fields to
 * the console.
 */
using System;
using System.Net.Sockets;

namespace SCPI {
	public abstract class RequestResult {
		public abstract void Print();
	}


	public class IDRequestResult : RequestResult {
		public string Manufacturer {get; set;}
		public string Model {get; set;}
		public string SerialNumber {get; set;}
		/// <summary>
		/// Version is a double and is printed with the current culture's number format.
		/// </summary>
		public double Version {get; set;}

		public override void Print() {
			Console.WriteLine ("Manufacturer : " + Manufacturer);
			Console.WriteLine ("Model        : " + Model);
			Console.WriteLine ("Serial Number: " + SerialNumber);
			Console.WriteLine ("Version      : " + Version.ToString());
		}
	}

	/// <summary>
	/// Port and device counts add nothing to this class, so they differ only by type.
	/// </summary>
	public abstract class GeneralCountRequestResult : RequestResult {
		public int Count {get; set;}
		public override void Print() {
			Console.WriteLine ("Count: " + Count.ToString());
		}
	}

	public class PortCountRequestResult : GeneralCountRequestResult {
	}

	public class DeviceCountRequestResult : GeneralCountRequestResult {
	}
}
