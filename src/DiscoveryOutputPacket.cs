namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// A pod discovery, connect or disconnect packet.
    /// </summary>
    public class DiscoveryOutputPacket : IOutputPacket
    {
        public uint JobId { get; set; }
        public uint TaskId { get; set; }
        public uint PodId { get; set; }
        public eOutputTsubType TsubType { get; set; }
        public uint[] BuilderCapabilities { get; set; }
        public RdpiPod[] XdpaPods { get; set; }
    }
}
