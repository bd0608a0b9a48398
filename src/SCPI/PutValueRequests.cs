/*
 * Builds device write requests that send a typed value to a fixed or caller-given resource path,
 * turning the value into the string payload that CoAPPutRequest receives. Integer, boolean and
 * integer-array payloads come from the Block of CoAPInteger, CoAPBoolean or CoAPIntegerArray,
 * while image bytes are hex-encoded here. The named subclasses only fix the resource path for one
 * setting.
 */
using System;
using System.Net.Sockets;


using LanviVel;

namespace SCPI {
	public class PutImageDataRequest : CoAPPutRequest {
		/// <summary>
		/// The image index is formatted into the path, so image 3 writes to /sys/image/3/data, and
		/// block_idx goes to the base unchanged.
		/// </summary>
		public PutImageDataRequest(Connection conn, int port_id, int image_idx, byte[] data, int block_idx) 
			: base(conn, port_id, block_idx, String.Format ("/sys/image/{0}/data",image_idx),ToSCPIBlockString(data))
		{
		}
		/// <summary>
		/// Same as the constructor above, but it also passes retries and tmout_ms to the base.
		/// </summary>
		public PutImageDataRequest(Connection conn, int port_id, int image_idx, byte[] data, int block_idx, int retries, int tmout_ms) 
			: base(conn, port_id, block_idx, String.Format ("/sys/image/{0}/data",image_idx),ToSCPIBlockString(data), retries, tmout_ms)
		{
		}

		/// <summary>
		/// Starts with #h and appends two uppercase hex digits for each byte in order, so {0x0A,
		/// 0xFF} gives "#h0AFF". A null array throws in the foreach before the request is built.
		/// </summary>
		private static string ToSCPIBlockString(byte[] data) {
			var str = "#h";
			foreach(var datum in data)
				str += datum.ToString("X2");
			return str;
		}

	}

	public class PutIntegerRequest : CoAPPutRequest {
		public PutIntegerRequest(Connection conn, int port_id, string resource, int value) : base(conn, port_id, resource, ToSCPIBlockString(value) ){
		}

		private static string ToSCPIBlockString(int value) {
			return new CoAPInteger (value).Block;
		}
	}


	public class PutBooleanRequest : CoAPPutRequest {
		public PutBooleanRequest(Connection conn, int port_id, string resource, bool value) : base(conn, port_id, resource, ToSCPIBlockString(value) ){
		}

		private static string ToSCPIBlockString(bool value) {
			return new CoAPBoolean (value).Block;
		}

	}

	public class PutNalpDisableRequest : PutBooleanRequest {
		public PutNalpDisableRequest(Connection conn, int port_id, bool disable) : base(conn, port_id, "/settings/nalp_disable", disable ) {
		}
	}

	public class PutAdcHoldOffRequest : PutIntegerRequest {
		public PutAdcHoldOffRequest(Connection conn, int port_id, int hold_time) : base(conn, port_id, "/settings/adc_hold_time", hold_time ) {
		}
	}

	public class PutNTCLUTRefreshRequest : CoAPPutRequest {
		/// <summary>
		/// Sends null as the value, so this request carries no payload. String.Format with no
		/// arguments returns the path text as it is.
		/// </summary>
		public PutNTCLUTRefreshRequest(Connection conn, int port_id) : base(conn, port_id, String.Format("/settings/ntc_cfg/refresh"), null) {
		}
	}

	public class PutNTCLUTNElemsRequest : PutIntegerRequest {
		public PutNTCLUTNElemsRequest(Connection conn, int port_id, int nelems) : base(conn, port_id, "/settings/ntc_cfg/nelems", nelems) {
		}
	}

	public class PutIntegerArrayRequest : CoAPPutRequest {
		public PutIntegerArrayRequest(Connection conn, int port_id, string resource, int[] values) : base(conn, port_id, resource, ToSCPIBlockString(values) ){
		}

		private static string ToSCPIBlockString(int[] values) {
			return new CoAPIntegerArray (values).Block;
		}
	}

	public class PutNTCLUTResistances : PutIntegerArrayRequest {
		public PutNTCLUTResistances(Connection conn, int port_id, int[] values) : base(conn, port_id, "/settings/ntc_cfg/resistances", values) {
		}
	}

	public class PutNTCLUTTemps : PutIntegerArrayRequest {
		public PutNTCLUTTemps(Connection conn, int port_id, int[] values) : base(conn, port_id, "/settings/ntc_cfg/temps", values) {
		}
	}
}
