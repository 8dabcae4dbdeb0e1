using System.Collections.Generic;

namespace Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl
{
    /// <summary>
    /// The traffic server that the packetizers read buffers from and send words to; the caller
    /// implements it.
    /// </summary>
    public interface IRdpiTrafficServer
    {
        /// <summary>
        /// The next received buffer, or null when there is none.
        /// </summary>
        uint[] RecvNext();

        void SendNext(List<uint[]> data);
    }
}
