/*
 * Base for the per-dword parse states, holding the input buffer and the target packet. Parse takes
 * the index of a state's dword and returns the index of the next unread dword.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using log4net;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public abstract class RdpiDwordState
    {
        protected RdpiPacket _rdpiPacket;
        protected uint[] _buffer;

        protected static readonly ILog _logger = LogManager.GetLogger(typeof(RdpiDwordState));

        protected RdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket)
        {
            _buffer = buffer;
            _rdpiPacket = rdpiPacket;
        }

        public abstract uint Parse(uint position);
    }
}
