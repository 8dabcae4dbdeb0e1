/*
 * Handles a close-job fence dword by marking the packet's job as complete. It moves past that
 * single dword without reading any of its bits.
 */
namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class CloseJobRdpiDwordState : RdpiDwordState
    {
        public CloseJobRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            _rdpiPacket.JobCompleteFlag = true;
            return ++position;
        }
    }
}
