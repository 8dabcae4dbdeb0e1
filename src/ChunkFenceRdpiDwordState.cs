/*
 * Handles a chunk-fence dword by skipping it: nothing is read from the buffer and nothing in the
 * packet changes, and the next position is returned.
 */
namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public class ChunkFenceRdpiDwordState : RdpiDwordState
    {
        public ChunkFenceRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            return ++position;
        }
    }
}
