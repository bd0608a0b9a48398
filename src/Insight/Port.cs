namespace Insight
{
    /// <summary>
    /// One port of the adapter and how it is set up: protocol, endpoint type and pair
    /// configuration. The adapter's worker and the SCPI requests name the same values
    /// differently, so each pair of names is one value.
    /// </summary>
    public class Port
    {
        public enum Protocol
        {
            Normal,
            Compatibility,
            HDLC = Normal,
            COAP = Compatibility
        }

        public enum EndpointType
        {
            Client,
            Server
        }

        public enum PairCfg
        {
            Standard,
            Gateway,
            Sniffer,
            Single = Standard
        }

        public int ID { get; private set; }
        public Protocol Proto { get; private set; }
        public EndpointType EType { get; private set; }
        public PairCfg PCfg { get; private set; }

        public Port(int id, Protocol proto, EndpointType etype, PairCfg pcfg)
        {
            ID = id;
            Proto = proto;
            EType = etype;
            PCfg = pcfg;
        }
    }
}
