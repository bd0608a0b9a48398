/*
 * Defines the result types returned for device requests. Every type named ...RequestResult derives
 * from RequestResult and overrides Print to write its values to the console as labelled lines. A
 * caller fills the public properties or fields and then calls Print. Nothing here checks or
 * converts values, so Print shows exactly what was stored. Some types share code through
 * inheritance: three pulse-timing results reuse GetPeriodRequestResult, and the lifecycle count
 * reuses the unsigned 64-bit result. ModelDevStats is not a result itself; it holds per-device
 * model figures that GetTJBModelStatsRequestResult creates and prints four times. Several Print
 * methods call members of reference fields without null checks, so those fields must be set before
 * printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCPI
{
    /// <summary>
    /// Result carrying a port protocol; Print shows it with the value's own ToString after a fixed
    /// label.
    /// </summary>
    public class GetPortProtoRequestResult : RequestResult
    {
        public Insight.Port.Protocol Proto { get; set; }

        public override void Print()
        {
            Console.WriteLine("Protocol: " + Proto.ToString());
        }

    }
    /// <summary>
    /// Same shape as the protocol result, but for the port's endpoint type.
    /// </summary>
    public class GetPortETypeRequestResult : RequestResult
    {
        public Insight.Port.EndpointType EType { get; set; }

        public override void Print()
        {
            Console.WriteLine("Endpoint Type: " + EType.ToString());
        }

    }
    /// <summary>
    /// Same shape again, for the port's pair configuration.
    /// </summary>
    public class GetPortPCfgRequestResult : RequestResult
    {
        public Insight.Port.PairCfg PCfg { get; set; }

        public override void Print()
        {
            Console.WriteLine("Pair Config: " + PCfg.ToString());
        }

    }
    /// <summary>
    /// Print writes five aligned lines in a fixed order. HDLCAddress, IPv6Address and SerialNumber
    /// are strings, so a null value prints the label with nothing after it instead of failing.
    /// </summary>
    public class DeviceInfoRequestResult : RequestResult
    {
        public int Index { get; set; }
        public int PortNumber { get; set; }
        public string HDLCAddress { get; set; }
        public string IPv6Address { get; set; }
        public string SerialNumber { get; set; }
        public override void Print()
        {
            Console.WriteLine("Device Index : " + Index.ToString());
            Console.WriteLine("Port Number  : " + PortNumber.ToString());
            Console.WriteLine("HDLC Address : " + HDLCAddress);
            Console.WriteLine("IPv6 Address : " + IPv6Address);
            Console.WriteLine("Serial Number: " + SerialNumber);

        }
    }

    /// <summary>
    /// Holds the configuration block as a single string; Print writes it on one line after the
    /// label, unchanged.
    /// </summary>
    public class ReadDeviceCfgRequestResult : RequestResult
    {
        public string ConfigBlock { get; set; }
        public override void Print()
        {
            Console.WriteLine("Config Block: " + ConfigBlock);
        }
    }
    /// <summary>
    /// Print labels WellKnownCore as "Well-known Code", so the printed label differs from the
    /// property name.
    /// </summary>
    public class GetWellKnownCoreRequestResult : RequestResult
    {
        public string WellKnownCore { get; set; }
        public override void Print()
        {
            Console.WriteLine("Well-known Code: " + WellKnownCore);
        }
    }
    public class GetTJBFTPRootRequestResult : RequestResult
    {
        public string FTPRootPath { get; set; }
        public override void Print()
        {
            Console.WriteLine("FTP Root Path: " + FTPRootPath);
        }
    }
    public class FileSyncRequestResult : RequestResult
    {
        public string Response { get; set; }
        public override void Print()
        {
            Console.WriteLine("Sync response: " + Response);
        }
    }
    /// <summary>
    /// Abstract base for timing results that carry one value in seconds. Each derived class differs
    /// only by type, so callers tell period, width and delay apart by the type, not by the output.
    /// </summary>
    public abstract class GetPeriodRequestResult : RequestResult
    {
        public double TimeS { get; set; }
        public override void Print()
        {
            // Every derived type prints under the same "Period (seconds)" label, including the
            // width and delay results.
            Console.WriteLine("Period (seconds): " + TimeS.ToString());
        }
    }
    /// <summary>
    /// Adds nothing to the base; the type alone marks the value as a pulse period.
    /// </summary>
    public class GetPulsePeriodRequestResult : GetPeriodRequestResult { }
    public class GetPulseWidthRequestResult : GetPeriodRequestResult { }
    public class GetPulseDelayRequestResult : GetPeriodRequestResult { }
    public class GetPulseModeRequestResult : RequestResult
    {
        /// <summary>
        /// Print writes the mode through Mode.ToString, after the label "Mode: ".
        /// </summary>
        public LanviVel.PWM.Config.Mode Mode { get; set; }
        public override void Print()
        {
            Console.WriteLine("Mode: " + Mode.ToString());
        }
    }
    /// <summary>
    /// Print maps Enabled to the words "enabled" or "disabled" rather than printing True or False.
    /// </summary>
    public class GetPulseEnableRequestResult : RequestResult
    {
        public bool Enabled { get; set; }
        public override void Print()
        {
            Console.WriteLine("Pulses: " + (Enabled ? "enabled" : "disabled"));
        }
    }
    public class GetHoldParamRequestResult : RequestResult
    {
        /// <summary>
        /// HoldParam is a public field, not a property like most values here, and is printed with
        /// its own ToString.
        /// </summary>
        public LanviVel.PWM.Config.HoldParam HoldParam;
        public override void Print()
        {
            Console.WriteLine("Hold param: " + HoldParam.ToString());
        }
    }
    public class GetCoAPTmoutRequestResult : RequestResult
    {
        /// <summary>
        /// Timeout value in milliseconds, printed as a whole number.
        /// </summary>
        public int TmoutMs { get; set; }
        public override void Print()
        {
            Console.WriteLine("Tmout (ms): " + TmoutMs.ToString());
        }
    }
    /// <summary>
    /// Events must be non-null before Print; an empty list prints nothing at all.
    /// </summary>
    public class GetEvSummaryRequestResult : RequestResult
    {
        public List<Insight.GateDriveEvent> Events { get; set; }
        public override void Print()
        {
            // Each event prints four lines: name, long name, then its current count and lifetime
            // count indented beneath them.
            foreach(Insight.GateDriveEvent ev in Events)
            {
                Console.WriteLine("Name :            " + ev.Name);
                Console.WriteLine("LongName :        " + ev.LongName);
                Console.WriteLine("  Count:          " + ev.Count.ToString());
                Console.WriteLine("  Lifetime Count: " + ev.LifetimeCount.ToString());
            }
        }
    }

    public class GetResetCountsRequestResult : RequestResult
    {
        /// <summary>
        /// Counters must be assigned before Print, because each line reads one of its members.
        /// </summary>
        public LanviVel.CoAPResetCounters Counters { get; set; }
        public override void Print()
        {
            Console.WriteLine("Power On  : " + Counters.PowerOn.ToString());
            Console.WriteLine("Watchdog  : " + Counters.Watchdog.ToString());
            Console.WriteLine("Software  : " + Counters.Software.ToString());
            Console.WriteLine("Low Power : " + Counters.LowPower.ToString());
            Console.WriteLine("Repeated  : " + Counters.Repeated.ToString());
            // Last is concatenated directly rather than through ToString, unlike the counters
            // above it.
            Console.WriteLine("Last      : " + Counters.Last);
        }
    }
    public class GetSystemModeRequestResult : RequestResult
    {
        public LanviVel.CoAP.SystemMode Mode { get; set; }
        public override void Print()
        {
            Console.WriteLine("Mode : " + Mode.ToString());
        }
    }
    public class GetNalpModeRequestResult : RequestResult
    {
        public LanviVel.CoAP.NalpMode Mode { get; set; }
        public override void Print()
        {
            Console.WriteLine("Mode : " + Mode.ToString());
        }
    }
    /// <summary>
    /// Cause and RawValue are set separately and nothing here keeps them in step; Print shows both,
    /// Cause first.
    /// </summary>
    public class GetBootCauseRequestResult : RequestResult
    {
        public LanviVel.CoAP.BootCause Cause { get; set; }
        public int RawValue { get; set; }
        public override void Print()
        {
            Console.WriteLine("Boot Cause : " + Cause.ToString());
            Console.WriteLine("Raw value : " + RawValue.ToString());
        }
    }
    
    public class GetUnlockCodeRequestResult : RequestResult
    {
        /// <summary>
        /// Printed by BitConverter.ToString as hyphen-separated hex pairs; for example, bytes 0x1A
        /// and 0x2B print as "1A-2B".
        /// </summary>
        public byte[] UnlockCode { get; set; }
        public override void Print()
        {
            // A null UnlockCode prints the label with nothing after it.
            Console.WriteLine("Code : " + BitConverter.ToString(UnlockCode ?? new byte[0]));
        }
    }
    /// <summary>
    /// Generic container for a 64-bit unsigned value. The lifecycle count result further down
    /// inherits both Value and Print from it.
    /// </summary>
    public class GetCoapUinteger64RequestResult : RequestResult
    {
        public ulong Value { get; set; }
        public override void Print()
        {
            // No space is added after the colon, so a value of 5 prints as "Value :5".
            Console.WriteLine("Value :" + Value.ToString());
        }
    }
    public class GetCoapBooleanRequestResult : RequestResult
    {
        public bool Value { get; set; }
        public override void Print()
        {
            Console.WriteLine("Value :" + Value.ToString());
        }
    }
    public class GetCoapIntegerRequestResult : RequestResult
    {
        public int Value { get; set; }
        public override void Print()
        {
            Console.WriteLine("Value :" + Value.ToString());
        }
    }
    /// <summary>
    /// Values are joined with commas and no spaces, so {1, 2, 3} prints as "Values :1,2,3"; a null
    /// array prints the label alone.
    /// </summary>
    public class GetCoapIntegerArrayRequestResult : RequestResult
    {
        public int[] Values { get; set; }
        public override void Print()
        {
            Console.WriteLine("Values :" + String.Join(",", Values ?? new int[0]));
        }
    }
    public class GetImageDataRequestResult : RequestResult
    {
        /// <summary>
        /// Data must be non-null; Print shows only its length, never the bytes themselves.
        /// </summary>
        public byte[] Data { get; set; }
        public override void Print()
        {
            Console.WriteLine("Data length is: " + Data.Length.ToString());
        }
    }
    public class PutCoAPRequestResult : RequestResult
    {
        /// <summary>
        /// ReturnCode is printed as a plain integer; nothing here interprets it.
        /// </summary>
        public int ReturnCode { get; set; }
        public override void Print()
        {
            Console.WriteLine("PUT return code: " + ReturnCode.ToString());
        }
    }
    /// <summary>
    /// Adds nothing of its own, so it prints as "Value :" followed by the count.
    /// </summary>
    public class GetLifeCycleCountRequestResult : GetCoapUinteger64RequestResult { }
    public class GetPIAPartNoRequestResult : RequestResult
    {
        public string PartNumber {get;set;}
        public override void Print()
        {
            // The part number is wrapped in double quotes so that leading or trailing spaces show
            // up; a null prints as an empty pair of quotes.
            Console.WriteLine("Part Number: \"" + PartNumber + "\"");
        }
    }
    public class GetPIAReleaseRequestResult : RequestResult
    {
        public string Release { get; set; }
        public override void Print()
        {
            // Quoted in the same way as the part number above.
            Console.WriteLine("Release: \"" + Release + "\"");
        }
    }
    public class DevicePartNumberRequestResult : RequestResult
    {
        public string PartNumber { get; set; }
        public override void Print()
        {
            Console.WriteLine("Part Number: \"" + PartNumber + "\"");
        }
    }
    public class SCPIInstancesRequestResult : RequestResult
    {
        public int Instances { get; set; }
        public override void Print()
        {
            Console.WriteLine("SCPI Instances: " + Instances.ToString());
        }
    }
    /// <summary>
    /// Network configuration kept in public fields. ipaddr, netmask and gw must all be non-null
    /// before Print, which calls ToString on each; DHCP prints as "Yes" or "No".
    /// </summary>
    public class GetNetConfigRequestResult : RequestResult
    {
        public System.Net.IPAddress ipaddr;
        public System.Net.IPAddress netmask;
        public System.Net.IPAddress gw;
        public bool DHCP;
        public override void Print()
        {
            Console.WriteLine("IP Address:      " + ipaddr.ToString());
            Console.WriteLine("Subnet Mask:     " + netmask.ToString());
            Console.WriteLine("Default Gateway: " + gw.ToString());
            Console.WriteLine("DHCP:            " + (DHCP ? "Yes" : "No"));
        }
    }
    /// <summary>
    /// Same three address fields as the configuration result but without the DHCP flag, and with
    /// the same need for non-null addresses.
    /// </summary>
    public class GetNetStatusRequestResult : RequestResult
    {
        public System.Net.IPAddress ipaddr;
        public System.Net.IPAddress netmask;
        public System.Net.IPAddress gw;
        public override void Print()
        {
            Console.WriteLine("IP Address:      " + ipaddr.ToString());
            Console.WriteLine("Subnet Mask:     " + netmask.ToString());
            Console.WriteLine("Default Gateway: " + gw.ToString());
        }
    }
    public class GetTimeRequestResult : RequestResult
    {
        public DateTime Time;
        public override void Print()
        {
            // Time is printed before date, both in the long formats of the current culture, so the
            // output changes with the machine's culture settings.
            Console.WriteLine("Time: " + Time.ToLongTimeString() + " " + Time.ToLongDateString());
        }
    }
    public class GetCoapCapParamsRequestResult : RequestResult
    {
        public LanviVel.CoAPCapParams Params;
        public override void Print()
        {
            // Params must be assigned before Print, because printing is delegated to it.
            Params.Print();
        }
    }
    /// <summary>
    /// Snapshot of one data-stream record held in public fields. The *_flags values are integers
    /// printed as numbers, while the current, voltage and temperature values are doubles.
    /// </summary>
    public class GetNextDataStreamRequestResult : RequestResult
    {
        public bool idle;
        public int lower_i_flags;
        public double lower_i;
        public double lower_vce_on;
        public int upper_i_flags;
        public double upper_i;
        public double upper_vce_on;
        public double therm0_degc;
        public double therm1_degc;
        public double therm2_degc;
        public double tjiest_upper_degc;
        public double tjdest_upper_degc;
        public double tjiest_lower_degc;
        public double tjdest_lower_degc;
        public double lower_vce_off;
        public int lim_lower_i_flags;
        public double lim_lower_i;
        public double lim_lower_vce_on;
        public int lim_upper_i_flags;
        public double lim_upper_i;
        public double lim_upper_vce_on;
        /// <summary>
        /// Print does not follow declaration order. lower_vce_off is printed right after
        /// lower_vce_on, and the limit values come last with their currents before their vce_on
        /// values.
        /// </summary>
        public override void Print()
        {
            Console.WriteLine("Idle = " + idle.ToString());
            Console.WriteLine("Lower flags = " + lower_i_flags.ToString());
            Console.WriteLine("Lower i = " + lower_i.ToString());
            Console.WriteLine("Upper flags = " + upper_i_flags.ToString());
            Console.WriteLine("Upper i = " + upper_i.ToString());
            Console.WriteLine("lower vce_on = " + lower_vce_on.ToString());
            Console.WriteLine("lower vce_off = " + lower_vce_off.ToString());
            Console.WriteLine("upper vce_on = " + upper_vce_on.ToString());
            Console.WriteLine("therm0_degc = " + therm0_degc.ToString());
            Console.WriteLine("therm1_degc = " + therm1_degc.ToString());
            Console.WriteLine("therm2_degc = " + therm2_degc.ToString());
            Console.WriteLine("tjiest_upper_degc = " + tjiest_upper_degc.ToString());
            Console.WriteLine("tjdest_upper_degc = " + tjdest_upper_degc.ToString());
            Console.WriteLine("tjiest_lower_degc = " + tjiest_lower_degc.ToString());
            Console.WriteLine("tjdest_lower_degc = " + tjdest_lower_degc.ToString());
            Console.WriteLine("Lim Lower flags = " + lim_lower_i_flags.ToString());
            Console.WriteLine("Lim Lower i = " + lim_lower_i.ToString());
            Console.WriteLine("Lim Upper flags = " + lim_upper_i_flags.ToString());
            Console.WriteLine("Lim Upper i = " + lim_upper_i.ToString());
            Console.WriteLine("Lim lower vce_on = " + lim_lower_vce_on.ToString());
            Console.WriteLine("Lim upper vce_on = " + lim_upper_vce_on.ToString());
        }

    }

    public class GetDeviceRatedCurrentRequestResult : RequestResult
    {
        public int RatedCurrent { get; set; }
        public override void Print()
        {
            Console.WriteLine("Device Rated Current: " + RatedCurrent.ToString());
        }
    }
    /// <summary>
    /// Fixed statistics. TjEstVsn and TjEstRtVsn must be non-null, and SlavePaths must hold at
    /// least SlaveCount entries, or Print throws.
    /// </summary>
    public class GetTJBFixedStatsRequestResult : RequestResult
    {
        public Version TjEstVsn;
        public Version TjEstRtVsn;
        public string PartNumber;
        public string MasterPath;
        public int SlaveCount;
        public string[] SlavePaths;
        public bool LogIRSensors;
        public override void Print()
        {
            
            Console.WriteLine("tjest version:    " + TjEstVsn.ToString());
            Console.WriteLine("tjest_rt version: " + TjEstRtVsn.ToString());
            Console.WriteLine("Part number:      " + PartNumber);
            Console.WriteLine("Master path:      " + MasterPath);
            Console.WriteLine("Slave count:      " + SlaveCount.ToString());
            // SlaveCount, not SlavePaths.Length, bounds the loop. Labels are one-based, so with
            // SlaveCount 2 it prints "Slave 1" for SlavePaths[0] and "Slave 2" for SlavePaths[1].
            for (int k = 0; k < SlaveCount; ++k)
            {
                Console.WriteLine("Slave " + (k + 1).ToString() + " path:     " + SlavePaths[k]);
            }
            Console.WriteLine("Log IR Sensors: " + LogIRSensors.ToString());

        }
    }

    /// <summary>
    /// Model figures for one device: two nine-element float arrays plus the scalars R and tau,
    /// under a fixed Name.
    /// </summary>
    public class ModelDevStats
    {
        public readonly string Name;
        public float[] V0n;
        public float[] kn;
        public float R;
        public float tau;
        /// <summary>
        /// Both arrays are created here with nine elements, matching the nine indices Print reads.
        /// Replacing one with a shorter array makes Print throw.
        /// </summary>
        public ModelDevStats(string name)
        {
            Name = name;
            V0n = new float[9];
            kn = new float[9];
        }
        public void Print()
        {
            Console.WriteLine("Device " + Name + ":");
            // Elements 0 to 8 are written one by one, separated by commas with no spaces.
            Console.WriteLine("    V0n: " + V0n[0].ToString() 
                                      + "," + V0n[1].ToString() 
                                      + "," + V0n[2].ToString()
                                      + "," + V0n[3].ToString()
                                      + "," + V0n[4].ToString()
                                      + "," + V0n[5].ToString()
                                      + "," + V0n[6].ToString()
                                      + "," + V0n[7].ToString()
                                      + "," + V0n[8].ToString());
            Console.WriteLine("     kn: " + kn[0].ToString()
                                      + "," + kn[1].ToString()
                                      + "," + kn[2].ToString()
                                      + "," + kn[3].ToString()
                                      + "," + kn[4].ToString()
                                      + "," + kn[5].ToString()
                                      + "," + kn[6].ToString()
                                      + "," + kn[7].ToString()
                                      + "," + kn[8].ToString());
            Console.WriteLine("      R: " + R.ToString());
            Console.WriteLine("    tau: " + tau.ToString());
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The copy shares the same V0n and kn arrays, so
        /// changing an element through either object changes both; only R, tau and the array
        /// references themselves are independent.
        /// </summary>
        public ModelDevStats Copy()
        {
            return (ModelDevStats)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Model statistics for four devices plus timing and calibration counters. The constructor
    /// always creates the four ModelDevStats, so Print can use them without null checks unless a
    /// caller replaces them with null.
    /// </summary>
    public class GetTJBModelStatsRequestResult : RequestResult
    {
        public ModelDevStats IlStats;
        public ModelDevStats DlStats;
        public ModelDevStats IuStats;
        public ModelDevStats DuStats;
        public UInt32 HiPriMaxUs;
        public UInt32 LoPriMaxUs;
        public UInt32 HiPriMaxAvgUs;
        public UInt32 LoPriMaxAvgUs;
        public UInt32 HiPriLastAvgUs;
        public UInt32 LoPriLastAvgUs;
        public UInt64 EnqueueFailCount;
        public UInt32 CalBufCount;
        public UInt32 CalIterCount;
        public bool CalDone;

        public GetTJBModelStatsRequestResult()
        {
            // Names are fixed here and appear in the "Device <name>:" header of each block.
            IlStats = new ModelDevStats("IGBT Lower");
            DlStats = new ModelDevStats("Diode Lower");
            IuStats = new ModelDevStats("IGBT Upper");
            DuStats = new ModelDevStats("Diode Upper");
        }

        public override void Print()
        {
            // Device blocks print in the order IGBT lower, diode lower, IGBT upper, diode upper,
            // followed by the counters.
            IlStats.Print();
            DlStats.Print();
            IuStats.Print();
            DuStats.Print();
            Console.WriteLine("      Hipri Max Us: " + HiPriMaxUs.ToString());
            Console.WriteLine("      Lopri Max Us: " + LoPriMaxUs.ToString());
            Console.WriteLine("  Hipri Max Avg Us: " + HiPriMaxAvgUs.ToString());
            Console.WriteLine("  Lopri Max Avg Us: " + LoPriMaxAvgUs.ToString());
            Console.WriteLine(" Hipri Last Avg Us: " + HiPriLastAvgUs.ToString());
            Console.WriteLine(" Lopri Last Avg Us: " + LoPriLastAvgUs.ToString());
            Console.WriteLine("Enqueue Fail Count: " + EnqueueFailCount.ToString());
            Console.WriteLine("     Cal Buf Count: " + CalBufCount.ToString());
            Console.WriteLine("    Cal Iter Count: " + CalIterCount.ToString());
            Console.WriteLine("          Cal Done: " + CalDone.ToString());
        }

    }
    /// <summary>
    /// Live statistics. SlavesFreeSpaceMbs must hold at least three elements before Print;
    /// IpAddress may be null.
    /// </summary>
    public class GetTJBLiveStatsRequestResult : RequestResult
    {
        public UInt32 RegReadCount;
        public double MaxRTOSLatencyUs;
        public UInt32 MinPLQueueElems;
        public UInt32 PLRTOSFailures;
        public UInt32 PLEnqueueFailCount;
        public string LogfileName;
        public UInt32 LogFileSizeBytes;
        public UInt32 LogFileMarkVal;
        public string LogState;
        public double IdleTimerS;
        public double LogDevFreeSpaceMbs;
        public UInt32 RTLogQMinElemsFree;
        public UInt32 SpiCRCErrorCount;
        public UInt32 LogQMaxNelems;
        public string LogReplayFileName;
        public double LogReplayPerc;
        public System.Net.IPAddress IpAddress;
        public double MasterFreeSpaceMbs;
        public double[] SlavesFreeSpaceMbs;
        public string LastUSBParseResult;
        public string RTOSState;

        public override void Print()
        {
            Console.WriteLine("Register read count:             " + RegReadCount.ToString());
            Console.WriteLine("Max RTOS latency (μs):           " + MaxRTOSLatencyUs.ToString());
            Console.WriteLine("Min PL queue elems:              " + MinPLQueueElems.ToString());
            Console.WriteLine("RTOS response fails:             " + PLRTOSFailures.ToString());
            Console.WriteLine("PL Enqueue fail count:           " + PLEnqueueFailCount.ToString());
            Console.WriteLine("Active logfile name:             " + LogfileName);
            // Bytes are divided by 1024.0 in floating point, so 2048 prints as 2 and 1536 prints
            // as 1.5.
            Console.WriteLine("Active logfile size (Kbs):       " + (((double)LogFileSizeBytes) / 1024.0).ToString());
            Console.WriteLine("Logfile mark value:              " + LogFileMarkVal.ToString());
            Console.WriteLine("Logging state:                   " + LogState);
            Console.WriteLine("IdleTimer (seconds):             " + IdleTimerS.ToString());
            Console.WriteLine("Current device free space (Mbs): " + LogDevFreeSpaceMbs.ToString());
            Console.WriteLine("RT log queue min elems free:     " + RTLogQMinElemsFree.ToString());
            Console.WriteLine("SPI CRC error count:             " + SpiCRCErrorCount.ToString());
            Console.WriteLine("Log queue max elems:             " + LogQMaxNelems.ToString());
            Console.WriteLine("Log replay file name:            " + LogReplayFileName);
            Console.WriteLine("Log replay percentage complete:  " + LogReplayPerc.ToString());
            // A null IpAddress prints "Unknown!" instead of throwing, unlike the address fields of
            // the network results.
            Console.WriteLine("IP Address:                      " + ((IpAddress != null ) ? IpAddress.ToString(): "Unknown!"));
            Console.WriteLine("Master device free space:        " + MasterFreeSpaceMbs.ToString());
            // Slaves here are numbered from 0, unlike the one-based labels in
            // GetTJBFixedStatsRequestResult.
            Console.WriteLine("Slave 0 free space:              " + SlavesFreeSpaceMbs[0].ToString());
            Console.WriteLine("Slave 1 free space:              " + SlavesFreeSpaceMbs[1].ToString());
            Console.WriteLine("Slave 2 free space:              " + SlavesFreeSpaceMbs[2].ToString());
            Console.WriteLine("Last USB parse result:           " + LastUSBParseResult);
            Console.WriteLine("RTOS state:                      " + RTOSState);
        }
    }

    /// <summary>
    /// Fourteen temperatures in degrees Celsius: three IGBT and three diode readings for each of
    /// the upper and lower sides, plus two thermocouples. Print writes them in declaration order.
    /// </summary>
    public class TJBIRTempsRequestResult : RequestResult
    {
        public double UpperIGBT1DegC;
        public double UpperIGBT2DegC;
        public double UpperIGBT3DegC;
        public double UpperDiode1DegC;
        public double UpperDiode2DegC;
        public double UpperDiode3DegC;
        public double LowerIGBT1DegC;
        public double LowerIGBT2DegC;
        public double LowerIGBT3DegC;
        public double LowerDiode1DegC;
        public double LowerDiode2DegC;
        public double LowerDiode3DegC;
        public double Thermocouple1DegC;
        public double Thermocouple2DegC;

        public override void Print()
        {
            Console.WriteLine("Upper IGBT 1 temperature (degC):  " + UpperIGBT1DegC.ToString());
            Console.WriteLine("Upper IGBT 2 temperature (degC):  " + UpperIGBT2DegC.ToString());
            Console.WriteLine("Upper IGBT 3 temperature (degC):  " + UpperIGBT3DegC.ToString());
            Console.WriteLine("Upper Diode 1 temperature (degC): " + UpperDiode1DegC.ToString());
            Console.WriteLine("Upper Diode 2 temperature (degC): " + UpperDiode2DegC.ToString());
            Console.WriteLine("Upper Diode 3 temperature (degC): " + UpperDiode3DegC.ToString());
            Console.WriteLine("Lower IGBT 1 temperature (degC):  " + LowerIGBT1DegC.ToString());
            Console.WriteLine("Lower IGBT 2 temperature (degC):  " + LowerIGBT2DegC.ToString());
            Console.WriteLine("Lower IGBT 3 temperature (degC):  " + LowerIGBT3DegC.ToString());
            Console.WriteLine("Lower Diode 1 temperature (degC): " + LowerDiode1DegC.ToString());
            Console.WriteLine("Lower Diode 2 temperature (degC): " + LowerDiode2DegC.ToString());
            Console.WriteLine("Lower Diode 3 temperature (degC): " + LowerDiode3DegC.ToString());
            Console.WriteLine("Thermocouple 1 (degC)           : " + Thermocouple1DegC.ToString());
            Console.WriteLine("Thermocouple 2 (degC)           : " + Thermocouple2DegC.ToString());
        }
    }
}
