/*
 * Builds the parse state for one kind of input dword and hands every state the same buffer and
 * packet, so each Parse writes into one shared packet. Most kinds need nothing more. A TSUB
 * payload state also needs the length and Tsub produced by the TSUB header state before it, which
 * is why a previous state can be passed in.
 */
using Intel.DAL.Services.Rdpi.Private.Common.Impl;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    public static class RdpiDwordFactory
    {
        public static RdpiDwordState CreateRdpiDword(eInputDwordState state, ref uint[] buffer, ref RdpiPacket rdpiPacket)
        {
            // This overload passes no previous state, so asking it for TsubPayload always throws.
            return CreateRdpiDword(state, ref buffer, ref rdpiPacket, null);
        }
        /// <summary>
        /// Every call returns a new state object, and nothing is cached between calls.
        /// </summary>
        public static RdpiDwordState CreateRdpiDword(eInputDwordState state, ref uint[] buffer, ref RdpiPacket rdpiPacket, RdpiDwordState prevDwordState)
        {
            RdpiDwordState rdpiDword;

            switch (state)
            {
                case eInputDwordState.SystemJob:
                    rdpiDword = new SystemJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.ScpuJob:
                    rdpiDword = new ScpuJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.TcpuJob:
                    rdpiDword = new TcpuJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.NewJob:
                    rdpiDword = new NewJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.OpenJob:
                    rdpiDword = new OpenJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.JobPrereqId:
                    rdpiDword = new JobPrRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.Task:
                    rdpiDword = new TaskRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.TsubId:
                    rdpiDword = new TsubRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.TsubPayload:
                    // The header state sets its length and Tsub only when its Parse runs, so it
                    // must be parsed before this payload state is created.
                    var tsubState = prevDwordState as TsubRdpiDwordState;
                    if (tsubState == null)
                    {
                        throw new RdpiInputPacketizerException("RdpiDwordState is not a TsubRdpiDwordState type");
                    }
                    // The new payload state keeps the header's length and Tsub by value and by
                    // reference. The header state itself is not kept.
                    rdpiDword = new TsubPayloadRdpiDwordState(ref buffer, ref rdpiPacket, tsubState.TsubLength, tsubState.Tsub);
                    break;
                case eInputDwordState.CloseTaskFence:
                    rdpiDword = new CloseTaskRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.CloseJobFence:
                    rdpiDword = new CloseJobRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                case eInputDwordState.ChunkFence:
                    rdpiDword = new ChunkFenceRdpiDwordState(ref buffer, ref rdpiPacket);
                    break;
                // Any enum value without a case here throws instead of returning null.
                default:
                    throw new RdpiInputPacketizerException("Unhandled RdpiDwordState.");
            }
            return rdpiDword;
        }
    }
}
