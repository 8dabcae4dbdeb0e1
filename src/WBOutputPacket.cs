namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// A write-back packet whose data is read from Stream.
    /// </summary>
    public class WBOutputPacket : IOutputPacket
    {
        public uint JobId { get; set; }
        public uint TaskId { get; set; }
        public uint PodId { get; set; }
        public eOutputTsubType TsubType { get; set; }
        public IDataStream Stream { get; set; }
    }
}
