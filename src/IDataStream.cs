namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// The write-back data of a WBOutputPacket; the caller implements it.
    /// </summary>
    public interface IDataStream
    {
        /// <summary>
        /// The number of words the stream holds, or null to read until Read gives null.
        /// </summary>
        long? MaxDataAvailableSize { get; }

        /// <summary>
        /// The next chunk of words, or null at the end.
        /// </summary>
        uint[] Read();
    }
}
