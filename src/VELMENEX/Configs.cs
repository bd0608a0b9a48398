/*
 * Holds the board's four config sections, with every parameter and its default, and moves them to
 * and from the board over FTP. The parameterless constructor only builds the defaults. The
 * constructor taking an address and root also downloads each section's XML file and applies its
 * parameter nodes, throwing on the first section that can't be fetched or read. GetConfig hands
 * out a section by name for editing, and ToFTP uploads every section as XML through the same
 * address and root that Request turns into per-section URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace VELMENEX
{
    /// <summary>
    /// The board's config sections. Each is one XML file, named after the section's path, in the
    /// FTP root of the board's drive. The parameters and their defaults are known here; a file
    /// only changes their values.
    /// </summary>
    public class Configs
    {
        // Largest table axis the board takes
        const int MaxTableAxisElems = 16;

        /// <summary>
        /// Sections in the order they are downloaded and uploaded. GetConfig returns these same
        /// objects, so edits made through it are what ToFTP writes.
        /// </summary>
        List<Config> _configs;
        /// <summary>
        /// Board address and root folder used by Request; set only by the constructor that reads
        /// the board.
        /// </summary>
        IPAddress _address;
        string _root;

        /// <summary>
        /// Defaults are given as strings. List parameters give a comma-separated default with its
        /// element count, for example four emissivities "0.95,0.95,0.95,0.95" with count 4.
        /// </summary>
        public Configs()
        {
            // The Model section mixes tables built by Table with four-element Foster R and tau
            // lists for each device; the switching energy tables are paged and the IV tables are
            // not.
            _configs = new List<Config>
            {
                new Config("Logging", "Data logging", "logging", new List<ConfigParam>
                {
                    new CharConfigParam("Log File Prefix", "Prefix of the log file names", false, "tj", 16),
                    new CharConfigParam("Invalid Measurement String", "Logged in place of an invalid measurement", false, "NaN", 8),
                    new IntConfigParam("Maximum Log Size", "Largest log file (MB)", false, "100", 1, 4096),
                    new IntConfigParam("Idle Timeout", "Idle time before the log file is closed (s)", false, "60", 1, 86400),
                    new EnableConfigParam("Log File Continuation", "Continue logging in a new file when one is full", false, "Enabled"),
                    new EnableConfigParam("Output Raw ADC", "Log the raw ADC samples", false, "Disabled"),
                    new EnableConfigParam("Raw ADC Standard Trigger Mode", "Trigger raw ADC capture in standard mode", false, "Disabled"),
                    new EnableConfigParam("Log Tref2", "Log the Tref2 temperature", false, "Enabled"),
                    new EnableConfigParam("Log Tref3", "Log the Tref3 temperature", false, "Disabled"),
                    new EnableConfigParam("Use Slaves", "Log to the slave USB drives", false, "Disabled"),
                    new EnableConfigParam("Output Ic Per-unit", "Log Ic per unit of the rated current", false, "Disabled"),
                    new CharConfigParam("Log Replay File", "Log file replayed instead of live data", false, "", 64),
                    new EnableConfigParam("Loop Replay", "Replay the log file in a loop", false, "Disabled"),
                    new EnableConfigParam("Disable File Writing", "Do not write log files", false, "Disabled"),
                    new EnableConfigParam("Verbose Logging", "Log diagnostic items", false, "Disabled"),
                    new EnableConfigParam("Obfuscate Items", "Obfuscate the logged item names", false, "Disabled"),
                    new EnableConfigParam("Log IR Board Inputs", "Log the IR sensor board inputs", false, "Disabled"),
                }),
                new Config("Programmable Logic", "Measurement front end", "programmable_logic", new List<ConfigParam>
                {
                    new TimeConfigParam("Sampling Period", "Sampling period", false, "100", TimeUnits.Microseconds, 10, 100000),
                    new TimeConfigParam("Minimum On Validity Time", "Time after turn on before Vce is valid", false, "5", TimeUnits.Microseconds, 0, 1000),
                    new TimeConfigParam("Minimum Off Validity Time", "Time after turn off before Vce is valid", false, "5", TimeUnits.Microseconds, 0, 1000),
                    new FloatConfigParam("Ic Scaling", "Ic sensor scaling (A/V)", false, "1000", -1e6f, 1e6f),
                    new FloatConfigParam("Ic Offset", "Ic sensor offset (A)", false, "0", -1e6f, 1e6f),
                    new FloatConfigParam("Ic Burden Resistor Value", "Ic sensor burden resistor (Ohm)", false, "10", 0.001f, 1e6f),
                    new EnableConfigParam("Invert Ic", "Invert the Ic sensor signal", false, "Disabled"),
                    new EnableConfigParam("Enable Vce Compensation", "Compensate the Vce measurement", false, "Disabled"),
                    new IntConfigParam("Vce Compensation Upper", "Upper Vce compensation (1/256 V)", false, "0", -512, 512),
                    new IntConfigParam("Vce Compensation Lower", "Lower Vce compensation (1/256 V)", false, "0", -512, 512),
                    new ThermConfigParam("Tref1 Type", "Tref1 thermistor", false, "NTC,3435,10000"),
                    new ThermConfigParam("Tref2 Type", "Tref2 thermistor", false, "NTC,3435,10000"),
                    new ThermConfigParam("Tref3 Type", "Tref3 thermistor", false, "NTC,3435,10000"),
                    new EnableConfigParam("Enable DAC Passthrough", "Pass the ADC inputs through to the analogue outputs", false, "Disabled"),
                    new EnableConfigParam("Enable Internal PWM", "Switch from the internal PWM generator", false, "Disabled"),
                    new FloatConfigParam("Internal PWM Frequency", "Internal PWM frequency (Hz)", false, "1000", 1, 100000),
                    new FloatConfigParam("IR Emissivities", "Emissivity of each IR sensor", false, "0.95,0.95,0.95,0.95", 4, 0.01f, 1),
                    new IntConfigParam("Sample Limit", "Samples to take, 0 for no limit", false, "0", 0, int.MaxValue),
                }),
                new Config("Model", "Thermal model of the module", "model", new List<ConfigParam>
                {
                    Table("Switching Energy LUT - Lower IGBT Turn On", "Lower IGBT turn on energy", 2),
                    Table("Switching Energy LUT - Lower IGBT Turn Off", "Lower IGBT turn off energy", 2),
                    Table("IV LUT- Lower IGBT", "Lower IGBT Vce(Ic)", 0),
                    new FloatConfigParam("Zth (j-c) Lower IGBT (Foster) - R", "Lower IGBT Foster R (K/W)", false, "0.01,0.02,0.03,0.04", 4, 0, 100),
                    new FloatConfigParam("Zth (j-c) Lower IGBT (Foster) - tau", "Lower IGBT Foster tau (s)", false, "0.001,0.01,0.1,1", 4, 0, 100),
                    Table("Switching Energy LUT - Upper IGBT Turn On", "Upper IGBT turn on energy", 2),
                    Table("Switching Energy LUT - Upper IGBT Turn Off", "Upper IGBT turn off energy", 2),
                    Table("IV LUT- Upper IGBT", "Upper IGBT Vce(Ic)", 0),
                    new FloatConfigParam("Zth (j-c) Upper IGBT (Foster) - R", "Upper IGBT Foster R (K/W)", false, "0.01,0.02,0.03,0.04", 4, 0, 100),
                    new FloatConfigParam("Zth (j-c) Upper IGBT (Foster) - tau", "Upper IGBT Foster tau (s)", false, "0.001,0.01,0.1,1", 4, 0, 100),
                    Table("Switching Energy LUT - Lower Diode Turn On", "Lower diode turn on energy", 2),
                    Table("Switching Energy LUT - Lower Diode Turn Off", "Lower diode turn off energy", 2),
                    Table("IV LUT- Lower Diode", "Lower diode Vf(If)", 0),
                    new FloatConfigParam("Zth (j-c) Lower Diode (Foster) - R", "Lower diode Foster R (K/W)", false, "0.02,0.03,0.04,0.05", 4, 0, 100),
                    new FloatConfigParam("Zth (j-c) Lower Diode (Foster) - tau", "Lower diode Foster tau (s)", false, "0.001,0.01,0.1,1", 4, 0, 100),
                    Table("Switching Energy LUT - Upper Diode Turn On", "Upper diode turn on energy", 2),
                    Table("Switching Energy LUT - Upper Diode Turn Off", "Upper diode turn off energy", 2),
                    Table("IV LUT- Upper Diode", "Upper diode Vf(If)", 0),
                    new FloatConfigParam("Zth (j-c) Upper Diode (Foster) - R", "Upper diode Foster R (K/W)", false, "0.02,0.03,0.04,0.05", 4, 0, 100),
                    new FloatConfigParam("Zth (j-c) Upper Diode (Foster) - tau", "Upper diode Foster tau (s)", false, "0.001,0.01,0.1,1", 4, 0, 100),
                    new FloatConfigParam("IV LUT Temperatures", "Junction temperatures of the IV tables (C)", false, "25,125,150", 3, -55, 200),
                    new FloatConfigParam("Device rated current", "Rated current of the module (A)", false, "450", 1, 10000),
                    new StringConfigParam("Reference Temperature Source", "Source of the reference temperature", false, "Tbase"),
                    new StringConfigParam("Lower Tbase Reference Source", "Thermistor giving the lower Tbase", false, "Tref1"),
                    new StringConfigParam("Upper Tbase Reference Source", "Thermistor giving the upper Tbase", false, "Tref2"),
                    new EnableConfigParam("Half-Bridge Enable", "The module is a half bridge", false, "Enabled"),
                    new EnableConfigParam("Enable Fixed R", "Use fixed on resistances", false, "Disabled"),
                    new FloatConfigParam("Fixed R Values", "Fixed on resistances (Ohm)", false, "0.001,0.001,0.001,0.001", 4, 0, 10),
                }),
                new Config("Application", "Board application", "application", new List<ConfigParam>
                {
                    new StringConfigParam("Zeroconf Host Name", "Name the board announces", false, "tjboard"),
                    new StringConfigParam("NTP Server", "Time server", false, "pool.ntp.org"),
                    new EnableConfigParam("Use DHCP", "Get the network address by DHCP", false, "Enabled"),
                    new IPAddressConfigParam("IPv4 Address", "Static address", false, "127.0.0.1"),
                    new IPAddressConfigParam("IPv4 Network Mask", "Static network mask", false, "255.0.0.0"),
                    new IPAddressConfigParam("IPv4 Gateway", "Static gateway", false, "127.0.0.1"),
                    new EnableConfigParam("Test Analogue Output Pattern", "Drive a test pattern on the analogue outputs", false, "Disabled"),
                    new StringConfigParam("Analogue Output AO1 Source", "Value on AO1", false, "Tj Upper IGBT"),
                    new StringConfigParam("Analogue Output AO2 Source", "Value on AO2", false, "Tj Lower IGBT"),
                    new StringConfigParam("Analogue Output AO3 Source", "Value on AO3", false, "Tj Upper Diode"),
                    new StringConfigParam("Analogue Output AO4 Source", "Value on AO4", false, "Tj Lower Diode"),
                    new StringConfigParam("Analogue Output AO5 Source", "Value on AO5", false, "Ic"),
                    new StringConfigParam("Analogue Output AO6 Source", "Value on AO6", false, "Vce Upper"),
                    new StringConfigParam("Analogue Output AO7 Source", "Value on AO7", false, "Vce Lower"),
                    new StringConfigParam("Analogue Output AO8 Source", "Value on AO8", false, "Tref1"),
                    new StringConfigParam("Model Calibration", "When the model calibrates", false, "Trigger"),
                    new EnableConfigParam("Inhibit Model Calibration Storage", "Do not store the model calibration", false, "Disabled"),
                    new StringConfigParam("Real-time Executable", "Real-time program", false, "tjest"),
                    new StringConfigParam("tjest Update MD5", "MD5 of the real-time program update", false, "none"),
                    new EnableConfigParam("tjest Force Update", "Update the real-time program even if unchanged", false, "Disabled"),
                }),
            };
        }

        /// <summary>
        /// Reads every section from the board. Throws if a file can't be fetched or read.
        /// </summary>
        public Configs(IPAddress boardAddress, string ftpRootPath) : this()
        {
            // Stored before the loop because Request reads them for each download.
            _address = boardAddress;
            _root = ftpRootPath;

            // Sections are fetched one by one in list order; an exception leaves the rest unread
            // and no object is returned.
            foreach (var cfg in _configs)
            {
                var doc = new XmlDocument();
                // Both the FTP response and its stream are disposed, even when loading the XML
                // throws.
                using (var response = Request(cfg, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    doc.Load(stream);
                }
                // Parameter nodes are taken from config elements directly under the root, whatever
                // the root is named. A false result from ProcessParams becomes an exception naming
                // the section.
                if (!cfg.ProcessParams(doc.SelectNodes("/*/config/parameter")))
                {
                    throw new Exception("Couldn't read config " + cfg.Name);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Name; the first match wins, and cfg is null when false is
        /// returned.
        /// </summary>
        public bool GetConfig(string name, out Config cfg)
        {
            cfg = _configs.FirstOrDefault(c => c.Name == name);
            return cfg != null;
        }

        /// <summary>
        /// Writes every section back to the board.
        /// </summary>
        public bool ToFTP()
        {
            // One try covers all sections, so a failure stops the remaining uploads while those
            // already sent stay written. The error message goes to the console and false is
            // returned.
            try
            {
                foreach (var cfg in _configs)
                {
                    var req = Request(cfg, WebRequestMethods.Ftp.UploadFile);
                    using (var stream = req.GetRequestStream())
                    {
                        // The document is written into the request stream, which the using block
                        // closes before the response is fetched.
                        cfg.AsXMLDoc().Save(stream);
                    }
                    // Fetching and closing the response completes this file's upload before the
                    // next section starts.
                    req.GetResponse().Close();
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("FTP upload failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A new request is built for every section and method, since each FtpWebRequest carries
        /// out a single operation.
        /// </summary>
        FtpWebRequest Request(Config cfg, string method)
        {
            var req = (FtpWebRequest)WebRequest.Create("ftp://" + _address + "/" + _root + "/" + cfg.Path + ".xml");
            req.Method = method;
            return req;
        }

        // The table's kind (with pages or not) and largest size; the board's file gives the rest.
        static TableConfigParam<float, float> Table(string name, string descr, int npages)
        {
            // Both axes get MaxTableAxisElems (16) zero placeholders, the largest size the board
            // takes.
            var row = new AxisDescr<float>("", AxisType.Row, "", new float[MaxTableAxisElems], true, true, null);
            var col = new AxisDescr<float>("", AxisType.Column, "", new float[MaxTableAxisElems], true, true, null);
            // The table starts with no data rows.
            var rows = new List<float[]>();
            TableDescr<float, float> table;
            // npages 0 gives a 2D table; otherwise a 3D table with a page axis of npages zero
            // elements, 2 for each switching energy table.
            if (npages == 0)
                table = new TableDescr2D<float, float>(name, "", rows, row, col);
            else
                table = new TableDescr3D<float, float>(name, "", rows, row, col,
                    new AxisDescr<float>("", AxisType.Page, "", new float[npages], false, false, null));
            // Wrapped as a parameter like the scalar ones, so a section holds tables and values in
            // the same list.
            return new TableConfigParam<float, float>(name, descr, false, table);
        }
    }
}
