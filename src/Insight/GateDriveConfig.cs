using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Insight
{
    /// <summary>
    /// The switching configuration of one product layout. Instances come from
    /// GateDriveConfigFactory.GetConfig, one fresh object per call.
    ///
    /// Binary form (the SwitchingConfig UFM file, and the same bytes in the API:CFG:READ block):
    /// a big-endian u16 layout id, then each parameter in Params order as an unsigned field of
    /// NumBits bits holding Value / Resolution, most significant bit first, packed without gaps.
    /// The last byte is padded with zero bits.
    ///
    /// File form (.cfg): &lt;gatedrive_config name="Name()"&gt; with one &lt;param name="" value=""/&gt;
    /// per parameter, values in invariant culture.
    /// </summary>
    public class GateDriveConfig
    {
        private readonly string _name;
        private readonly ushort _layout_id;
        private readonly List<ConfigParameter> _params;

        public IEnumerable<ConfigParameter> Params { get { return _params; } }

        public GateDriveConfig(string name, ushort layout_id, List<ConfigParameter> parameters)
        {
            _name = name;
            _layout_id = layout_id;
            _params = parameters;
        }

        /// <summary>
        /// Drives whose configurations have the same name are compatible.
        /// </summary>
        public string Name()
        {
            return _name;
        }

        private int Size
        {
            get { return 2 + (_params.Sum(p => p.NumBits) + 7) / 8; }
        }

        public byte[] ToByteArray()
        {
            byte[] data = new byte[Size];
            data[0] = (byte)(_layout_id >> 8);
            data[1] = (byte)_layout_id;
            int bit = 16;
            foreach (ConfigParameter p in _params)
            {
                uint raw = p.Raw;
                for (int i = p.NumBits - 1; i >= 0; i--, bit++)
                {
                    if (((raw >> i) & 1) != 0)
                        data[bit / 8] |= (byte)(0x80 >> (bit % 8));
                }
            }
            return data;
        }

        /// <summary>
        /// False, with the values unchanged, for data of another length or layout, or with a value
        /// out of range.
        /// </summary>
        public bool FromByteArray(byte[] data)
        {
            if (data.Length != Size || (data[0] << 8 | data[1]) != _layout_id)
                return false;

            double[] values = new double[_params.Count];
            int bit = 16;
            for (int n = 0; n < _params.Count; n++)
            {
                uint raw = 0;
                for (int i = 0; i < _params[n].NumBits; i++, bit++)
                    raw = (raw << 1) | (uint)((data[bit / 8] >> (7 - bit % 8)) & 1);
                values[n] = _params[n].FromRaw(raw);
            }
            return SetValues(values);
        }

        /// <summary>
        /// The block is "#h" followed by the hex of the binary form.
        /// </summary>
        public bool FromSCPIBlockString(string block)
        {
            byte[] data = LanviVel.CoAP.SCPIBlockToByteArray(block);
            return data != null && FromByteArray(data);
        }

        public bool ToFile(string path)
        {
            XElement root = new XElement("gatedrive_config", new XAttribute("name", _name),
                _params.Select(p => new XElement("param", new XAttribute("name", p.Name),
                    new XAttribute("value", p.Value.ToString("R", CultureInfo.InvariantCulture)))));
            try
            {
                new XDocument(root).Save(path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\n Cannot write file.");
                throw new FileAccessException(e.Message);
            }
            return true;
        }

        /// <summary>
        /// A file that cannot be read or is not XML throws. A file of another configuration, or
        /// with a parameter missing or out of range, gives false and leaves the values unchanged.
        /// </summary>
        public bool FromFile(string path)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\n Cannot read file.");
                throw new FileAccessException(e.Message);
            }
            if (doc.Root.Name != "gatedrive_config" || (string)doc.Root.Attribute("name") != _name)
                return false;

            double[] values = new double[_params.Count];
            for (int n = 0; n < _params.Count; n++)
            {
                XElement e = doc.Root.Elements("param").FirstOrDefault(x => (string)x.Attribute("name") == _params[n].Name);
                if (e == null || !double.TryParse((string)e.Attribute("value"), NumberStyles.Float,
                                                  CultureInfo.InvariantCulture, out values[n]))
                    return false;
            }
            return SetValues(values);
        }

        private bool SetValues(double[] values)
        {
            for (int n = 0; n < _params.Count; n++)
            {
                if (!_params[n].IsValid(values[n]))
                {
                    Console.WriteLine("Invalid value " + values[n] + " for " + _params[n].Name);
                    return false;
                }
            }
            for (int n = 0; n < _params.Count; n++)
                _params[n].Value = values[n];
            return true;
        }

        public void Print()
        {
            Console.WriteLine("Configuration \"" + _name + "\":");
            foreach (ConfigParameter p in _params)
                p.Print();
        }
    }
}
