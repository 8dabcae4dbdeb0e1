/*
 * Names fourteen eInputDwordState values, 0 through 13, covering job kinds, prerequisite and Tsub
 * items, task and chunk fences, and a final EOF.
 */
using Intel.DAL.Services.Rdpi.Private.Common.Impl;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{

    public enum eInputDwordState
    {

        SystemJob = 0,
        ScpuJob = 1,
        TcpuJob = 2,
        NewJob = 3,
        OpenJob = 4,
        JobPrereqId = 5,
        JobPrereqPayload = 6,
        Task = 7,
        TsubId = 8,
        TsubPayload = 9,
        CloseTaskFence = 10,
        CloseJobFence = 11,
        ChunkFence = 12,
        EOF = 13

    }
}
