using System.Runtime.CompilerServices;
using log4net;

namespace RdpiPacketizers.Tests
{
    static class PublicLogging
    {
        // The packetizers log through this repository, as the caller creates it before using them.
        [ModuleInitializer]
        internal static void Create()
        {
            LogManager.CreateRepository("PublicLogging");
        }
    }
}
