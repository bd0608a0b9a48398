/*
 * Combines four parameters under one setting by wrapping the DHCP box in a CheckTjSetting and each
 * address entry in an EntryTjSetting, while this class adds greying and address checks. DHCP
 * toggles go through DHCPChanged, which re-greys the entries before reporting the change; entry
 * edits report straight away. SetValue stores the four in order and stops at the first failure,
 * leaving later ones unwritten.
 */
using System;
using System.Linq;
using System.Net;

using Gtk;

using VELMENEX;

namespace InsightConfig
{
    /// <summary>
    /// The board's network: DHCP or a static address, mask and gateway, each its own parameter.
    /// The static entries are greyed while DHCP is on but keep their values, which stay stored.
    /// </summary>
    public class NetworkTjSetting : TjSetting
    {
        CheckButton _use_dhcp;
        Entry[] _entries;
        TjSetting[] _settings;

        public NetworkTjSetting(string param_name, Config config,
                                CheckButton use_dhcp, Entry address, Entry mask, Entry gateway,
                                string dhcp_name, string address_name, string mask_name, string gateway_name,
                                System.Action changed)
            : base(param_name, config, changed)
        {
            _use_dhcp = use_dhcp;
            _entries = new Entry[] { address, mask, gateway };
            _settings = new TjSetting[] {
                new CheckTjSetting(dhcp_name, config, use_dhcp, DHCPChanged),
                new EntryTjSetting(address_name, config, address, changed),
                new EntryTjSetting(mask_name, config, mask, changed),
                new EntryTjSetting(gateway_name, config, gateway, changed)
            };
            // Runs after the check setting has set the box from the stored DHCP value, so the
            // entries start greyed to match.
            SetSensitivity();
        }

        void SetSensitivity()
        {
            foreach (Entry entry in _entries)
                entry.Sensitive = !_use_dhcp.Active;
        }

        void DHCPChanged()
        {
            SetSensitivity();
            _changed();
        }

        public override bool Validate()
        {
            IPAddress ip;
            // All three must parse as IPv4 or IPv6 text even while DHCP greys them, so an empty
            // entry fails.
            return _entries.All(entry => IPAddress.TryParse(entry.Text, out ip));
        }

        public override bool SetValue()
        {
            return _settings.All(setting => setting.SetValue());
        }
    }
}
