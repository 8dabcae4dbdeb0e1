namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// A status packet; PayloadData may be null for a packet with no payload.
    /// </summary>
    public class SignalOutputPacket : IOutputPacket
    {
        public uint JobId { get; set; }
        public uint TaskId { get; set; }
        public uint PodId { get; set; }
        public eOutputTsubType TsubType { get; set; }
        public uint[] PayloadData { get; set; }
    }
}
