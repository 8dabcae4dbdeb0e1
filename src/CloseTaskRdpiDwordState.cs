/*
 * Handles a close-task fence dword by marking the packet's task as complete. It moves past that
 * single dword without reading any of its bits.
 */
namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class CloseTaskRdpiDwordState : RdpiDwordState
    {
        public CloseTaskRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            _rdpiPacket.TaskCompleteFlag = true;

            return ++position;
        }

    }
}
