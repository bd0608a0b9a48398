/*
 * Keeps a map from combo or resistor index to a fixed-point value with 11 fractional bits, so 2048
 * stands for 1.0. The map is filled from an XML data-contract file, from a packed byte array, or
 * from a default ramp, and each of these replaces the whole map. ToBinaryArray packs the map back
 * into bytes. The _defaulted flag is set only by FromDefault and is cleared by the two loaders; it
 * switches text output from scaled numbers with units to "Set n" labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization;

using LanviVel;

namespace Insight
{
    [DataContract]
    public class ResistorSettings : ComboCfg
    {
        // "Load" to set values from file. Then program values are synced to GD with below
        // Leave undefined to use a set of default values ...

        [DataMember]
        private Dictionary<int, int> _values;	// 11.11 fixed point format value (>> 11), to give float

        // ...and a function to set a flag that they are in use when GetEntries is called

        private bool _defaulted;

        // constants

        private string _units;


        /// <summary>
        /// The map stays null here, so Entries returns an empty dictionary, Print reports no
        /// settings, and ToBinaryArray returns false until one of the From methods runs.
        /// </summary>
        public ResistorSettings(string units)
        {
            _units = units;
            _values = null;
            _defaulted = false;
        }

        /// <summary>
        /// The dictionary reference is stored as given, so later changes the caller makes to it
        /// show up in every output of this object.
        /// </summary>
        public ResistorSettings(Dictionary<int, int> values,
            string units)
        {
            _units = units;
            _values = values;
            _defaulted = false;
        }

        /// <summary>
        /// Keys come straight from the map, so Add never meets a duplicate; each value is scaled
        /// and given units by EntryAsString.
        /// </summary>
        public Dictionary<int, string> Entries()
        {
            Dictionary<int, string> ret = new Dictionary<int, string>();
            if (_values != null)
                foreach (KeyValuePair<int, int> p in _values)
                {
                    ret.Add(p.Key, EntryAsString(p));
                }
            return ret;
        }

        public Dictionary<int, string> EntriesNoUnits()
        {
            Dictionary<int, string> ret = new Dictionary<int, string>();
            if (_values != null)
                foreach (KeyValuePair<int, int> p in _values)
                {
                    ret.Add(p.Key, EntryAsString(p, true));
                }
            return ret;
        }

        /// <summary>
        /// With num 3 the map becomes 0, 2048 and 4096, which EntryAsString shows as "Set 0", "Set
        /// 1" and "Set 2" because _defaulted is now true.
        /// </summary>
        public void FromDefault(int num)
        {
            // based on # of combos/resistors
            _values = new Dictionary<int, int>(num);
            for (int i = 0; i < num; i++)
                _values[i] = i * 2048; // 0 to 1 ohm or amp
            _defaulted = true;
        }

        // xml files for now?
        public bool FromXMLFile(String filename)
        {
            try
            {
                // The map and flag change only after ReadObject succeeds. Any exception, including
                // one from a document with a DTD (which the reader is set to refuse), is logged
                // and returns false with the old state kept.
                DataContractSerializer des = new DataContractSerializer(
                    typeof(Dictionary<int, int>));
                using (XmlTextReader reader = new XmlTextReader(filename))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    _values = (Dictionary<int, int>)des.ReadObject(reader);
                    _defaulted = false;
                    return true;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Exception in FromFile: " + e);
                return false;
            }
        }

        /// <summary>
        /// Each entry becomes one 32-bit word with the key in the top byte and the value in the low
        /// 24 bits; key 3 with value 2048 gives 0x03000800. A null map returns false with null
        /// content.
        /// </summary>
        public bool ToBinaryArray(out byte[] content)
        {
            if (_values == null) { content = null; return false; }
            // 4 bytes per entry
            content = new byte[_values.Count * 4];
            int idx = 0;
            foreach (KeyValuePair<int, int> p in _values)
            {
                // An entry that does not fit throws instead of being truncated, leaving content
                // partly filled.
                if (p.Key > 0xff || p.Value > 0xffffff)
                    throw new System.ArgumentOutOfRangeException("p");
                UIntUtils.WriteUInt32Bytes(content, idx,
                    ((UInt32)(byte)(p.Key) << 24 | (UInt32)(p.Value & 0xffffff)));
                idx += 4;
            }
            return true;
        }

        /// <summary>
        /// This is the reverse of ToBinaryArray. A length that is not a multiple of 4 returns false
        /// before the map is touched. When two words carry the same key, the later word wins.
        /// </summary>
        public bool FromBinaryArray(byte[] content)
        {
            // User resistor wants 4 bytes per entry, order 1 byte key, 24 bits value
            if (content.Length % 4 != 0)
            {
                Console.WriteLine("FromBinaryArray: Invalid content length: " +
                    content.Length);
                return false;
            }
            _values = new Dictionary<int, int>();
            for (int i = 0; i < content.Length; i += 4)
            {
                int tmp = (int)UIntUtils.ReadUInt32Bytes(content, i);
                // The mask keeps the key in 0..255 even though the cast to int can make tmp
                // negative when the top bit is set.
                int key = (tmp >> 24) & 0xff;
                _values[key] = tmp & 0xffffff;
            }
            _defaulted = false;
            return true;
        }

        public void Print()
        {
            Console.WriteLine("Resistor value settings:");
            if (_values == null)
            {
                Console.WriteLine("No settings!");
                return;
            }

            foreach (KeyValuePair<int, int> p in _values)
            {
                Console.WriteLine(EntryAsString(p));
            }
        }

        // Privates

        private string EntryAsString(KeyValuePair<int, int> p)
        {
            return EntryAsString(p, false);
        }

        private string EntryAsString(KeyValuePair<int, int> p, bool no_units)
        {
            // When not defaulted, 3072 becomes "1.500 ohm" (3072 / 2048 shown with three decimals,
            // plus units unless no_units). When defaulted, integer division gives "Set 1".
            return (!_defaulted) ? string.Format("{0} {1}",
                ((float)p.Value / 2048.0).ToString("n3"), no_units ? "" : _units) :
                string.Format("Set {0}",
                (p.Value / 2048));
        }

        public double Min()
        {
            // Min and Max return 0 when there is no map; an empty but non-null map makes the LINQ
            // call throw InvalidOperationException.
            return (_values != null) ? ((float)_values.Values.Min() / 2048.0): 0;
        }

        public double Max()
        {
            return (_values != null) ? ((float)_values.Values.Max() / 2048.0) : 0;
        }
    }
}
