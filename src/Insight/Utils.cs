using System.Collections.Generic;

using LanviVel;

namespace Insight
{
    public class SavedComboInfo
    {
        public List<string> entries { get; set; }
        public int active { get; set; }
    }

    /// <summary>
    /// pulse_masters and master_slaves are fields while the other members are properties.
    /// </summary>
    public class SavedPulseInfo
    {
        public List<LanviVel.PWM.PulseData> pd { get; set; }
        public List<int> pulse_masters;
        public List<List<int>> master_slaves;
        public List<SavedComboInfo> combos { get; set; }
    }


    /// <summary>
    /// Implements the singleton pattern. Gives access to a single shared
    /// adapter.
    /// 
    /// So instead of using something like:
    /// 
    ///     Adapter adapter = new Adapter();
    /// 
    /// You can now get it with:
    /// 
    ///     Adapter adapter = PIAdapter.Instance;  // Same object for each call.
    /// </summary>
    public sealed class PIAdapter
    {
        /// <summary>
        /// The static readonly field is initialised once by the type initializer, so every caller
        /// shares one Adapter.
        /// </summary>
        private static readonly Adapter _instance = new Adapter();
        
        /// <summary>
        /// A private constructor means no PIAdapter instances can be created. Every member is a
        /// static pass-through to the shared Adapter.
        /// </summary>
        private PIAdapter() { }

        public static Adapter Instance { get { return _instance; } }

		public static bool Connect()
        {
            return _instance.Connect();
		}

		public static bool Disconnect()
        {
            return _instance.Disconnect();
		}
		
		public static bool SetConnection(SCPI.Connection con)
        {
            return _instance.SetConnection(con);
		}
		
		public static SCPI.Connection GetConnection()
		{
            return _instance.GetConnection();
		}
		
		public static bool IsConnected()
        {
            return _instance.IsConnected();
		}

        public static void ScanDevicesRequest()
        {
            _instance.ScanDevicesRequest();
        }
    }
}
