/*
 * Builds text commands for the device and turns its comma-separated replies into result objects.
 * Each Request subclass puts its command in _req and sets _req_st to Initialised in its
 * constructor. Those that expect data override Decode, which reads the reply from _rsp, fills a
 * result and sets _req_st to Completed or Failed; the echo check can also set Failed_WaitMore.
 * Classes without a Decode override only set a command. GetNextDataStreamRequest works apart from
 * these: it pulls one line straight from the Connection and picks a parser from the first field.
 * For LS and MS lines it borrows DecodeValues from the live-stats and model-stats requests, so
 * streamed and polled records are parsed the same way.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net;

namespace SCPI {
	public class GetTJBFixedStatsRequest : Request {
		public GetTJBFixedStatsRequest(Connection conn) : base(conn,2000) {
			_req = "TJB:INFO:STATS:FIXED?";
			_req_st = RequestState.Initialised;
		}

		/// <summary>
		/// Success needs a non-null reply of exactly eleven fields in which every numeric field and
		/// the flag field parse. Every other path falls through to Failed with a null result.
		/// </summary>
		protected override RequestResult Decode() {
			if (_rsp != null) {
				var ret = new GetTJBFixedStatsRequestResult ();

				var tokens = _rsp.Split(new char[] {','});
				int major, minor;
				// Fields 0 and 1 are the major and minor parts of the first version, so a reply
				// that begins "3,7," gives TjEstVsn 3.7. Int32.TryParse with its default style
				// accepts surrounding spaces, so these tokens are not trimmed.
				if (tokens.Length == 11 && Int32.TryParse (tokens [0], out major)
				    && Int32.TryParse (tokens [1], out minor)) {

					ret.TjEstVsn = new System.Version (major, minor);
					// major and minor are reused for fields 2 and 3, the second version. Their
					// earlier values are already stored in TjEstVsn.
					if (Int32.TryParse (tokens [2], out major)
					    && Int32.TryParse (tokens [3], out minor)) {

						ret.TjEstRtVsn = new System.Version (major, minor);
						ret.PartNumber = tokens [4].Trim ();
						ret.MasterPath = tokens [5].Trim ();
						if(Int32.TryParse (tokens [6], out ret.SlaveCount )) {
							// Three slave paths are always read from fields 7 to 9, whatever count
							// field 6 put into SlaveCount.
							ret.SlavePaths = new string[3];
							ret.SlavePaths [0] = tokens [7].Trim ();
							ret.SlavePaths [1] = tokens [8].Trim ();
							ret.SlavePaths [2] = tokens [9].Trim ();
							var logIRStr = tokens [10].Trim ();
							// After trimming, field 10 must be exactly LogIR or NoLogIR. Any other
							// text fails the whole decode, so a partly filled result is never
							// returned.
							if (logIRStr == "LogIR") {
								ret.LogIRSensors = true;
							} else if (logIRStr == "NoLogIR") {
								ret.LogIRSensors = false;
							} else {
								_req_st = RequestState.Failed;
								return null;
							}
							_req_st = RequestState.Completed;
							return ret;
						}
					}
				}
			} 

			_req_st = RequestState.Failed;
			return null;
		}
	}

	public class GetTJBLiveStatsRequest : Request {
		public GetTJBLiveStatsRequest(Connection conn) : base(conn,2000) {
			_req = "TJB:INFO:STATS:LIVE?";
			_req_st = RequestState.Initialised;
		}

		/// <summary>
		/// Public and free of request state, so GetNextDataStreamRequest can reuse it on streamed
		/// LS lines. It returns null for a null reply, a field count other than 24, a first field
		/// other than LS, or any field that fails to parse. Only Decode turns that null into
		/// Failed.
		/// </summary>
		public GetTJBLiveStatsRequestResult DecodeValues(string response) {
			if (response == null)
				return null;

			var ret = new GetTJBLiveStatsRequestResult ();

			var tokens = response.Split(new char[] {','});
			if (tokens.Length == 24 && tokens [0].Trim () == "LS") {
				// Real numbers are parsed with the en-US culture, so the decimal point is '.'
				// whatever the machine's locale. NumberStyles.Number also lets through a sign,
				// thousands separators and surrounding spaces.
				if (UInt32.TryParse (tokens [1], out ret.RegReadCount)
					&& Double.TryParse (tokens [2], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.MaxRTOSLatencyUs)
					&& UInt32.TryParse (tokens [3], out ret.MinPLQueueElems)
					&& UInt32.TryParse (tokens [4], out ret.PLRTOSFailures)
					&& UInt32.TryParse (tokens [5], out ret.PLEnqueueFailCount)) {
					ret.LogfileName = tokens [6].Trim ();
					if (UInt32.TryParse (tokens [7], out ret.LogFileSizeBytes)
						&& UInt32.TryParse (tokens [8], out ret.LogFileMarkVal)) {
						ret.LogState = tokens [9].Trim ();
						if (Double.TryParse (tokens [10], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.IdleTimerS)) {
							// Field 10 is divided by 1000 after parsing, so a reply value of 2500
							// is stored as 2.5.
							ret.IdleTimerS /= 1000.0;
							if (Double.TryParse (tokens [11], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.LogDevFreeSpaceMbs)
								&& UInt32.TryParse (tokens [12], out ret.RTLogQMinElemsFree)
								&& UInt32.TryParse (tokens [13], out ret.SpiCRCErrorCount)
								&& UInt32.TryParse (tokens [14], out ret.LogQMaxNelems)) {
								ret.LogReplayFileName = tokens [15].Trim();
								if (Double.TryParse (tokens [16], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.LogReplayPerc)) {
									// Quote characters are removed before the address is parsed.
									// If the field still does not parse, only the bare word None
									// (trimmed and unquoted) gives a null address; any other text
									// fails the decode.
									if (!IPAddress.TryParse (tokens [17].Replace("\"",""), out ret.IpAddress)) {
										if (tokens [17].Trim () == "None") {
											ret.IpAddress = null;
										} else {
											return null;
										}
									}
									if (Double.TryParse (tokens [18], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.MasterFreeSpaceMbs)) {
										// The array is created before fields 19 to 21 are parsed,
										// so each TryParse can write straight into one of its
										// three elements.
										ret.SlavesFreeSpaceMbs = new double[3];
										if (Double.TryParse (tokens [19], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.SlavesFreeSpaceMbs[0])
											&& Double.TryParse (tokens [20], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.SlavesFreeSpaceMbs[1])
											&& Double.TryParse (tokens [21], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out ret.SlavesFreeSpaceMbs[2])) {
											ret.LastUSBParseResult = tokens [22].Trim ();
											ret.RTOSState = tokens [23].Trim ();
											return ret;
										}
									}
								}
							}
						}
					}
				}
			}

			return null;
		}

		protected override RequestResult Decode() {
			var ret = DecodeValues (_rsp);
			// Decode only maps the result of DecodeValues onto the request state: a non-null
			// result is Completed and null is Failed.
			_req_st = ret != null ? RequestState.Completed : RequestState.Failed;
			return ret;
		}
	}

	public class SetRTCRequest : Request {
		public SetRTCRequest(Connection conn, int time) : base(conn, true) {
			// The integer follows one space in decimal, so time 100 gives "TJB:APP:SETRTC 100".
			// This class adds no Decode.
			_req = string.Format ("TJB:APP:SETRTC {0}", time);
			_req_st = RequestState.Initialised;
		}
	}

	public class SynchroniseRequest : Request {
		public SynchroniseRequest(Connection conn) : base (conn, 10000, 2000 ) {
			// The command carries the fixed number 12345, and Decode looks for that number in the
			// reply.
			_req = "TJB:APP:ECHO 12345";
			_req_st = RequestState.Initialised;
		}

		protected override RequestResult Decode() {
			if (_rsp != null) {
				// Only the exact text "ECHO",12345, with the quotes and no spaces, counts as a
				// match. Any other non-null line sets Failed_WaitMore, which is kept apart from
				// Failed; Failed is used only for a null reply.
				if (_rsp == "\"ECHO\",12345") {
					Console.WriteLine("received expected response: " + _rsp);
					_req_st = RequestState.Completed;
				} else {
					Console.WriteLine("received response: " + _rsp);
					_req_st = RequestState.Failed_WaitMore;
				}
			} else {
				_req_st = RequestState.Failed;
			}
			// No result object is built on any path, so the outcome is carried only by _req_st.
			return null;
		}
	}

	public class FileSyncRequest : Request {
		public FileSyncRequest(Connection conn) : base(conn, false, 10000 ) {
			_req = "TJB:APP:SYNC";
			_req_st = RequestState.Initialised;
		}

		protected override RequestResult Decode() {
			// Any non-null reply counts as success and is stored unparsed in Response.
			if (_rsp != null) {
				var ret = new FileSyncRequestResult ();
				ret.Response = _rsp;
					_req_st = RequestState.Completed;
					return ret;
			} else {
				_req_st = RequestState.Failed;
			}
			return null;
		}
	}

	public class GetTJBFTPRootRequest : Request {
		public GetTJBFTPRootRequest(Connection conn) : base(conn, 2000) {
			_req = "TJB:INFO:FTPROOT?";
			_req_st = RequestState.Initialised;
		}

		protected override RequestResult Decode() {
			if (_rsp != null) {
				var ret = new GetTJBFTPRootRequestResult ();
				// ^(\S+) captures the leading run of non-space characters, so "/srv/root ok"
				// yields "/srv/root". A reply that is empty or starts with whitespace fails.
				Regex path_re = new Regex("^(\\S+)", RegexOptions.IgnoreCase);

				var m = path_re.Match(_rsp);
				if (m.Success) {
					ret.FTPRootPath = m.Groups[1].Value;
					_req_st = RequestState.Completed;
					return ret;
				}
			}
			_req_st = RequestState.Failed;
			return null;
		}
	}

	public class GetDeviceRatedCurrentRequest : Request {
		public GetDeviceRatedCurrentRequest(Connection conn) : base(conn, 2000) {
			_req = "TJB:DEV:RATEDCURRENT?";
			_req_st = RequestState.Initialised;
		}

		protected override RequestResult Decode() {
			if (_rsp != null) {
				var ret = new GetDeviceRatedCurrentRequestResult ();
				int ivalue;
				// The whole reply must be one integer, such as "400", with surrounding spaces
				// allowed. Any extra text fails the request.
				if (Int32.TryParse (_rsp, out ivalue)) {
					ret.RatedCurrent = ivalue;
					_req_st = RequestState.Completed;
					return ret;
				}
			}
			_req_st = RequestState.Failed;
			return null;
		}
	}

	public class StartDataStreamRequest : Request {
		public StartDataStreamRequest(Connection conn) : base(conn, true) {
			_req = "DATA:STREAM:START";
			_req_st = RequestState.Initialised;
		}
	}

	public class StopDataStreamRequest : Request {
		public StopDataStreamRequest(Connection conn) : base(conn, true) {
			_req = "DATA:STREAM:STOP";
			_req_st = RequestState.Initialised;
		}
	}

	public class EnableModelStatsRequest : Request {
		public EnableModelStatsRequest(Connection conn) : base(conn, true) {
			_req = "TJB:MODEL:STATS:ENABLE";
			_req_st = RequestState.Initialised;
		}
	}
	public class DisableModelStatsRequest : Request {
		public DisableModelStatsRequest(Connection conn) : base(conn, true) {
			_req = "TJB:MODEL:STATS:DISABLE";
			_req_st = RequestState.Initialised;
		}
	}

	public class SetVceCompRequest : Request {
		public SetVceCompRequest(Connection conn, int lower, int upper) : base(conn, true, true) {
			// The command carries lower and then upper, separated by ", ", so lower 10 and upper
			// 20 give "TJB:APP:SETVCECOMP 10, 20".
			_req = "TJB:APP:SETVCECOMP " + lower.ToString() + ", " + upper.ToString();
			_req_st = RequestState.Initialised;
		}
	}

	public class MarkLogfileRequest : Request {
		public MarkLogfileRequest(Connection conn) : base(conn, true, true) {
			_req = "TJB:APP:MARKLOG";
			_req_st = RequestState.Initialised;
		}
	}

	public class TriggerModelCalibrationRequest : Request {
		public TriggerModelCalibrationRequest(Connection conn) : base(conn, true) {
			_req = "TJB:MODEL:STARTCAL";
			_req_st = RequestState.Initialised;
		}
	}

	public class FactoryModelCalibrationRequest : Request {
		public FactoryModelCalibrationRequest(Connection conn) : base (conn, true) {
			_req = "TJB:MODEL:FACTORYCAL";
			_req_st = RequestState.Initialised;
		}
	}
	public class BootModelCalibrationRequest : Request {
		public BootModelCalibrationRequest(Connection conn) : base (conn, true) {
			_req = "TJB:MODEL:BOOTCAL";
			_req_st = RequestState.Initialised;
		}
	}

	public class AppRestartRequest : Request {
		public AppRestartRequest(Connection conn) : base (conn, true) {
			_req = "TJB:APP:RESTART";
			_req_st = RequestState.Initialised;
		}
	}

	public class AppHeartBeatRequest : Request {
		public AppHeartBeatRequest(Connection conn): base(conn, true, true) {
			_req = "TJB:APP:HEARTBEAT";
			_req_st = RequestState.Initialised;
		}
	}

	/// <summary>
	/// Not a Request subclass: it keeps no command and no state, and each call to Do consumes one
	/// line delivered by the connection.
	/// </summary>
	public class GetNextDataStreamRequest {
		private Connection _conn;
		private int _tmout_ms;
		public GetNextDataStreamRequest(Connection conn) {
			_conn = conn;
			// The single-argument constructor leaves the timeout at 0, and that value is passed
			// unchanged to ReceiveResp.
			_tmout_ms = 0;
		}
		public GetNextDataStreamRequest(Connection conn, int tmout_ms) {
			_conn = conn;
			_tmout_ms = tmout_ms;
		}

		/// <summary>
		/// Returns one of four result types, chosen by the first field, or null when nothing is
		/// received or a line does not have its expected shape. Callers must check the runtime type
		/// of the result.
		/// </summary>
		public RequestResult Do() {
			var rsp = _conn.ReceiveResp (true, _tmout_ms);
			if (rsp != null) {
				var tokens = rsp.Split (new char[] { ',' });
				// Here field 0 is compared without trimming, unlike the LS and MS checks inside
				// DecodeValues, so the tag must sit at the very start of the line.
				if (tokens [0] == "LS") {
					// A request is built here only to reach DecodeValues. It is never sent and its
					// state is never touched.
					GetTJBLiveStatsRequest lsr = new GetTJBLiveStatsRequest (_conn);
					return lsr.DecodeValues (rsp);
				} else if (tokens [0] == "MS") {
					GetTJBModelStatsRequest msr = new GetTJBModelStatsRequest(_conn);
					return msr.DecodeValues (rsp);
				} else if (tokens [0] == "IR" && tokens.Length == 15) {
					var ret = new TJBIRTempsRequestResult ();
					// A temperature that fails to parse becomes NaN instead of rejecting the line,
					// so one bad reading keeps the others. Fields map to properties by position
					// exactly as written below, not grouped by name.
					if (!Double.TryParse (tokens [1], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerDiode1DegC))
						ret.LowerDiode1DegC = Double.NaN;
					if (!Double.TryParse (tokens [2], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerDiode2DegC))
						ret.LowerDiode2DegC = Double.NaN;
					if (!Double.TryParse (tokens [3], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerIGBT1DegC))
						ret.LowerIGBT1DegC = Double.NaN;
					if (!Double.TryParse (tokens [4], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperDiode1DegC))
						ret.UpperDiode1DegC = Double.NaN;
					if (!Double.TryParse (tokens [5], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperIGBT1DegC))
						ret.UpperIGBT1DegC = Double.NaN;
					if (!Double.TryParse (tokens [6], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperIGBT2DegC))
						ret.UpperIGBT2DegC = Double.NaN;
					if (!Double.TryParse (tokens [7], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerIGBT2DegC))
						ret.LowerIGBT2DegC = Double.NaN;
					if (!Double.TryParse (tokens [8], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerIGBT3DegC))
						ret.LowerIGBT3DegC = Double.NaN;
					if (!Double.TryParse (tokens [9], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.LowerDiode3DegC))
						ret.LowerDiode3DegC = Double.NaN;
					if (!Double.TryParse (tokens [10], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperIGBT3DegC))
						ret.UpperIGBT3DegC = Double.NaN;
					if (!Double.TryParse (tokens [11], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperDiode2DegC))
						ret.UpperDiode2DegC = Double.NaN;
					if (!Double.TryParse (tokens [12], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.UpperDiode3DegC))
						ret.UpperDiode3DegC = Double.NaN;
					if (!Double.TryParse (tokens [13], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.Thermocouple1DegC))
						ret.Thermocouple1DegC = Double.NaN;
					if (!Double.TryParse (tokens [14], NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.Thermocouple2DegC))
						ret.Thermocouple2DegC = Double.NaN;
					return ret;
				} else {
					// Any other tag is read as a 21-field sample line, and a different field count
					// returns null.
					var ret = new GetNextDataStreamRequestResult ();

					if (tokens.Length == 21) {
						// idle is true only when the tag is ID; every other tag that reaches here
						// is read as an active sample.
						ret.idle = tokens [0] == "ID";

						// Integer flag fields fall back to -1 and real-number fields to NaN when
						// they fail to parse, so one bad field does not discard the sample.
						if (!Int32.TryParse (tokens [1], out ret.lower_i_flags))
							ret.lower_i_flags = -1;
						if (!Double.TryParse (tokens [2].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lower_i))
							ret.lower_i = Double.NaN;
						if (!Double.TryParse (tokens [3].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lower_vce_on))
							ret.lower_vce_on = Double.NaN;
						if (!Int32.TryParse (tokens [4], out ret.upper_i_flags))
							ret.upper_i_flags = -1;
						if (!Double.TryParse (tokens [5].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.upper_i))
							ret.upper_i = Double.NaN;
						if (!Double.TryParse (tokens [6].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.upper_vce_on))
							ret.upper_vce_on = Double.NaN;
						if (!Double.TryParse (tokens [7].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.therm0_degc))
							ret.therm0_degc = Double.NaN;
						if (!Double.TryParse (tokens [8].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.therm1_degc))
							ret.therm1_degc = Double.NaN;
						if (!Double.TryParse (tokens [9].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.therm2_degc))
							ret.therm2_degc = Double.NaN;
						if (!Double.TryParse (tokens [10].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.tjiest_upper_degc))
							ret.tjiest_upper_degc = Double.NaN;
						if (!Double.TryParse (tokens [11].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.tjdest_upper_degc))
							ret.tjdest_upper_degc = Double.NaN;
						if (!Double.TryParse (tokens [12].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.tjiest_lower_degc))
							ret.tjiest_lower_degc = Double.NaN;
						if (!Double.TryParse (tokens [13].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.tjdest_lower_degc))
							ret.tjdest_lower_degc = Double.NaN;
						if (!Double.TryParse (tokens [14].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lower_vce_off))
							ret.lower_vce_off = Double.NaN;
						if (!Int32.TryParse (tokens [15], out ret.lim_lower_i_flags))
							ret.lim_lower_i_flags = -1;
						if (!Double.TryParse (tokens [16].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lim_lower_i))
							ret.lim_lower_i = Double.NaN;
						if (!Double.TryParse (tokens [17].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lim_lower_vce_on))
							ret.lim_lower_vce_on = Double.NaN;
						if (!Int32.TryParse (tokens [18], out ret.lim_upper_i_flags))
							ret.lim_upper_i_flags = -1;
						if (!Double.TryParse (tokens [19].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lim_upper_i))
							ret.lim_upper_i = Double.NaN;
						if (!Double.TryParse (tokens [20].Trim (), NumberStyles.Number, CultureInfo.CreateSpecificCulture ("en-US"), out ret.lim_upper_vce_on))
							ret.lim_upper_vce_on = Double.NaN;

						return ret;
					}
				}
			}
			// Reached when nothing is received or when a sample line does not have 21 fields.
			return null;
		}
	}

	public class GetTJBModelStatsRequest : Request {
		public GetTJBModelStatsRequest(Connection conn) : base(conn,2000) {
			_req = "TJB:INFO:STATS:MODEL?";
			_req_st = RequestState.Initialised;
		}

		/// <summary>
		/// Reads 20 consecutive tokens starting at idx: nine into V0n, nine into kn, then R and
		/// tau. With idx 21 that covers tokens 21 to 40. idx is a copy, so the caller passes the
		/// start of each block itself. dev and its V0n and kn arrays must already exist, each with
		/// at least nine elements. The &amp;&amp; chain stops at the first bad token and returns
		/// false, leaving the fields before it already written.
		/// </summary>
		private bool DecodeDevStats(string[] values, int idx, ModelDevStats dev) {
			if (float.TryParse(values[idx++],NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"),out dev.V0n[0])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[1])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[2])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[3])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[4])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[5])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[6])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[7])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.V0n[8])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[0])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[1])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[2])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[3])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[4])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[5])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[6])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[7])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.kn[8])
				&& float.TryParse(values[idx++], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.R)
				&& float.TryParse(values[idx], NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dev.tau)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Like the live-stats decoder, this is public and leaves request state alone so
		/// GetNextDataStreamRequest can reuse it. The 91 fields are the MS tag, four 20-field
		/// device blocks starting at 1, 21, 41 and 61, and then tokens 81 to 90: timing counters,
		/// the enqueue failure count parsed as 64-bit, and the calibration values.
		/// </summary>
		public GetTJBModelStatsRequestResult DecodeValues(string response) {
			if (response == null)
				return null;

			var ret = new GetTJBModelStatsRequestResult ();

			var tokens = response.Split(new char[] {','});
			uint calDone;
			if (tokens.Length == 91 && tokens [0].Trim () == "MS"
				&& DecodeDevStats(tokens, 1, ret.IlStats)
				&& DecodeDevStats(tokens, 21, ret.DlStats)
				&& DecodeDevStats(tokens, 41, ret.IuStats)
				&& DecodeDevStats(tokens, 61, ret.DuStats)
				&& UInt32.TryParse (tokens [81], out ret.HiPriMaxUs)
				&& UInt32.TryParse (tokens [82], out ret.LoPriMaxUs)
				&& UInt32.TryParse (tokens [83], out ret.HiPriMaxAvgUs)
				&& UInt32.TryParse (tokens [84], out ret.LoPriMaxAvgUs)
				&& UInt32.TryParse (tokens [85], out ret.HiPriLastAvgUs)
				&& UInt32.TryParse (tokens [86], out ret.LoPriLastAvgUs)
				&& UInt64.TryParse (tokens [87], out ret.EnqueueFailCount)
				&& UInt32.TryParse (tokens [88], out ret.CalBufCount)
				&& UInt32.TryParse (tokens [89], out ret.CalIterCount)
				&& UInt32.TryParse (tokens [90], out calDone)) {
				// Field 90 is parsed as an unsigned integer, and any nonzero value, such as 2,
				// counts as done.
				ret.CalDone = calDone != 0;
				return ret;
			}

			return null;
		}

		protected override RequestResult Decode() {
			var ret = DecodeValues (_rsp);
			_req_st = ret != null ? RequestState.Completed : RequestState.Failed;
			return ret;
		}
	}

}
