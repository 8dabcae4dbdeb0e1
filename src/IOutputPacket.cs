namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// A packet for RdpiOutputPacketizer to encode and send.
    /// </summary>
    public interface IOutputPacket
    {
        uint JobId { get; }
        uint TaskId { get; }
        uint PodId { get; }
        eOutputTsubType TsubType { get; }
    }
}
