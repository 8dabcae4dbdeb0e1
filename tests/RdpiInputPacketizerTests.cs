/*
 * Checks RdpiInputPacketizer by feeding it fixed buffers through a queue-backed traffic server and
 * inspecting the packets GetNext returns, the open job ids it keeps between calls, and the
 * exceptions raised for malformed BCAs. The words follow the layouts in RDPIPrivateDefs: a job
 * word, a prerequisite word for a new job, a task word, tsub headers each followed by length plus
 * one payload words, then fences. Other tests reach RdpiDwordFactory and the Tsub type groups
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using Intel.DAL.Services.Rdpi.Private.Packetizers.Impl;
using Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl;
using Xunit;

namespace RdpiPacketizers.Tests
{
    public class RdpiInputPacketizerTests
    {
        /// <summary>
        /// Markers placed after payload words: a chunk fence ends a packet mid-task, a task fence
        /// ends the task, and a job fence after it closes the job.
        /// </summary>
        const uint TaskFence = 0x29333029, JobFence = 0x29333129, ChunkFence = 0x29333229;

        class BufferServer : IRdpiTrafficServer
        {
            private readonly Queue<uint[]> _buffers;
            public BufferServer(uint[][] buffers) { _buffers = new Queue<uint[]>(buffers); }
            /// <summary>
            /// Hands out the buffers in order, then null, which GetNext turns into a null packet.
            /// </summary>
            public uint[] RecvNext() { return _buffers.Count > 0 ? _buffers.Dequeue() : null; }
            public void SendNext(List<uint[]> data) { }
        }

        static RdpiInputPacketizer Packetizer(params uint[][] buffers)
        {
            return new RdpiInputPacketizer(new BufferServer(buffers));
        }

        [Fact]
        public void NewJob_GivesOnePacketWithItsTsubsAndClosesTheJob()
        {
            // Job 2 with pod selector 1 and resource 3, no prerequisites (0xFFFFFFFF), task 3 with
            // pod selector 2 and resource 1, then tsub 0 of type 0 with length 1 so two payload
            // words, and tsub 1 of type 5 with length 0 so one word.
            var packetizer = Packetizer(new uint[] { 0x00020103, 0xFFFFFFFF, 0x00030201, 0x00000001, 0x11, 0x22, 0x01050000, 0x33, TaskFence, JobFence });

            RdpiPacket packet = packetizer.GetNext();

            Assert.Equal((2, 1, 3, 0xFFFF), (packet.JobId, packet.JobPodSelector, packet.JobRsrc, packet.JobPrId));
            Assert.Equal((3, 2, 1), (packet.TaskId, packet.TaskPodSelector, packet.TaskRsrc));
            Assert.Null(packet.JobPrerequisites);
            Assert.Equal(2, packet.Tsubs.Count);
            Assert.Equal((0, eInputTsubType.DIRECT_MEMORY_ACCESS), (packet.Tsubs[0].TsubId, packet.Tsubs[0].InputTsubType));
            Assert.Equal(new uint[] { 0x11, 0x22 }, packet.Tsubs[0].TsubPayload.Data);
            Assert.Equal((1, eInputTsubType.BC_COPY), (packet.Tsubs[1].TsubId, packet.Tsubs[1].InputTsubType));
            Assert.Equal(new uint[] { 0x33 }, packet.Tsubs[1].TsubPayload.Data);
            Assert.True(packet.TaskCompleteFlag && packet.JobCompleteFlag && !packet.SpecialJob);
            // The job fence closes job 2, and the exhausted server makes the next GetNext return
            // null.
            Assert.DoesNotContain(2u, packetizer.OpenJobIds);
            Assert.Null(packetizer.GetNext());
        }

        [Fact]
        public void NewJobWithPrerequisites_QueuesThePrerequisitesBeforeTheTask()
        {
            // Prerequisite word 0x00050001 gives id 5 and length 1, so 0xAA and 0xBB are its two
            // words; the task word 0x00030100 follows them.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0x00050001, 0xAA, 0xBB, 0x00030100, 0x00000000, 0x11, TaskFence, JobFence });

            RdpiPacket prerequisites = packetizer.GetNext();
            RdpiPacket task = packetizer.GetNext();

            // The prerequisites come out first as a packet of their own with no tsubs, and the
            // task packet still carries id 5.
            Assert.Equal((2, 5), (prerequisites.JobId, prerequisites.JobPrId));
            Assert.Equal(new uint[] { 0xAA, 0xBB }, prerequisites.JobPrerequisites.Data);
            Assert.Empty(prerequisites.Tsubs);
            Assert.Equal((2, 1, 5, 3), (task.JobId, task.JobPodSelector, task.JobPrId, task.TaskId));
            Assert.Equal(new uint[] { 0x11 }, task.Tsubs[0].TsubPayload.Data);
            Assert.True(task.TaskCompleteFlag && task.JobCompleteFlag);
        }

        [Fact]
        public void PrerequisiteLength_WithItsTopBitSet_StillCountsWords()
        {
            // Length 0x8000 in the prerequisite word has bit 15 set; it still means 0x8000 + 1 =
            // 0x8001 words, not a flag.
            uint[] prerequisites = Enumerable.Repeat(0xAAu, 0x8001).ToArray();
            uint[] buffer = [0x00020100, 0x00058000, .. prerequisites, 0x00030100, 0x00000000, 0x11, TaskFence, JobFence];
            var packetizer = Packetizer(buffer);

            Assert.Equal(prerequisites, packetizer.GetNext().JobPrerequisites.Data);
            Assert.Equal(new uint[] { 0x11 }, packetizer.GetNext().Tsubs[0].TsubPayload.Data);
        }

        [Fact]
        public void BufferEndingAfterATaskWord_GivesThePacketSoFarAndLeavesTheJobOpen()
        {
            // The buffer stops right after the task word, so the packet is returned with no tsubs
            // and no completion flags.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100 });

            RdpiPacket packet = packetizer.GetNext();

            Assert.Equal((2, 3), (packet.JobId, packet.TaskId));
            Assert.Empty(packet.Tsubs);
            Assert.False(packet.TaskCompleteFlag || packet.JobCompleteFlag);
            Assert.Contains(2u, packetizer.OpenJobIds);
        }

        [Fact]
        public void JobLeftOpen_IsContinuedInTheNextBuffer_AndAnUnfencedPayloadHoldsItsWordsAlone()
        {
            // The first buffer ends after a one-word payload; the second resumes job 2, whose
            // first word now holds task id 7 in its low half instead of a pod selector and
            // resource.
            var packetizer = Packetizer(
                new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x11 },
                new uint[] { 0x00020007, 0x00070100, 0x00010000, 0x22, TaskFence, JobFence });

            RdpiPacket first = packetizer.GetNext();
            Assert.Contains(2u, packetizer.OpenJobIds);
            RdpiPacket second = packetizer.GetNext();

            Assert.Equal(new uint[] { 0x11 }, first.Tsubs[0].TsubPayload.Data);
            Assert.False(first.TaskCompleteFlag || first.JobCompleteFlag);
            // Type 1 comes from the tsub header 0x00010000, whose length 0 gives the single word
            // 0x22.
            Assert.Equal((2, 7, eInputTsubType.INDIRECT_MEMORY_ACCESS), (second.JobId, second.TaskId, second.Tsubs[0].InputTsubType));
            Assert.Equal(new uint[] { 0x22 }, second.Tsubs[0].TsubPayload.Data);
            Assert.True(second.JobCompleteFlag);
            Assert.DoesNotContain(2u, packetizer.OpenJobIds);
        }

        [Theory]
        [InlineData(0u)]
        [InlineData(1u)]
        public void ScpuAndTcpuJobs_TakeTheirPodSelectorFromTheTask(uint jobId)
        {
            // For jobs 0 and 1 the low half of the first word is read as task id 4, and the job's
            // pod selector 2 is taken from the task word 0x00040201.
            var packetizer = Packetizer(new uint[] { jobId << 16 | 4, 0x00040201, 0x00160000, 0x44, TaskFence, JobFence });

            RdpiPacket packet = packetizer.GetNext();

            Assert.Equal((jobId, 4, 2, 2), ((uint)packet.JobId, packet.TaskId, packet.JobPodSelector, packet.TaskPodSelector));
            Assert.Equal(new uint[] { 0x44 }, packet.Tsubs[0].TsubPayload.Data);
            Assert.True(packet.JobCompleteFlag && !packet.SpecialJob);
        }

        [Fact]
        public void DiscoveryBuffer_GivesASpecialJobAndLeavesTheSystemJobOpen()
        {
            // Job 0xFFFF with task 0 is open from the start; this word and a task fence are
            // expected to give a special job that completes its task but not the job.
            var packetizer = Packetizer(new uint[] { 0xFFFF0000, TaskFence });

            RdpiPacket packet = packetizer.GetNext();

            Assert.Equal((0xFFFF, 0), (packet.JobId, packet.TaskId));
            Assert.True(packet.SpecialJob && packet.TaskCompleteFlag && !packet.JobCompleteFlag);
            Assert.Contains(0xFFFFu, packetizer.OpenJobIds);
        }

        [Fact]
        public void ChunkFence_QueuesThePacketAndTheJobGoesOn()
        {
            // After the chunk fence job 2 is still open, so 0x00020003 carries task id 3 and the
            // task goes on in a second packet.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x11, ChunkFence,
                                                     0x00020003, 0x00030100, 0x00000000, 0x22, TaskFence, JobFence });

            RdpiPacket chunk = packetizer.GetNext();
            RdpiPacket rest = packetizer.GetNext();

            Assert.Equal(new uint[] { 0x11 }, chunk.Tsubs[0].TsubPayload.Data);
            Assert.False(chunk.TaskCompleteFlag);
            Assert.Equal(new uint[] { 0x22 }, rest.Tsubs[0].TsubPayload.Data);
            Assert.True(rest.TaskCompleteFlag && rest.JobCompleteFlag);
        }

        [Fact]
        public void AppendableTsubType_JoinsItsPayloadsInOneTsub()
        {
            // Two headers of type 0, ids 0 and 1, with two and one payload words; they merge into
            // one tsub of three words, so BitSize is 3 × 32 = 96.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000001, 0x11, 0x22, 0x01000000, 0x33, TaskFence, JobFence });

            RdpiPacket packet = packetizer.GetNext();

            Tsub tsub = Assert.Single(packet.Tsubs);
            Assert.Equal(new uint[] { 0x11, 0x22, 0x33 }, tsub.TsubPayload.Data);
            Assert.Equal(96, ((DataStore)tsub.TsubPayload).BitSize);
        }

        /// <summary>
        /// Each buffer breaks one rule the parser checks; lengths count words minus one, so
        /// 0x00000005 asks for six words where one is left.
        /// </summary>
        [Theory]
        // two tsubs of a type that can't be appended
        [InlineData(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00180000, 0x11, 0x01180000, 0x22, TaskFence, JobFence })]
        // reserved tsub type
        [InlineData(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x000E0000, 0x11, TaskFence, JobFence })]
        // tsub length past the buffer
        [InlineData(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000005, 0x11 })]
        // prerequisite length past the buffer
        [InlineData(new uint[] { 0x00020100, 0x00050005, 0x11 })]
        // empty prerequisite id with a length
        [InlineData(new uint[] { 0x00020100, 0xFFFF0000, 0x11 })]
        // task id equal to the prerequisite id
        [InlineData(new uint[] { 0x00020100, 0x00030000, 0xAA, 0x00030100, 0x00000000, 0x11 })]
        // system job closed without the discovery word
        [InlineData(new uint[] { 0xFFFF0005, TaskFence })]
        // bare task in an open job without the job fence
        [InlineData(new uint[] { 0x00000004, 0x00040201, TaskFence })]
        // job fence after a bare task
        [InlineData(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, JobFence })]
        // two chunk fences in a row
        [InlineData(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x11, ChunkFence, ChunkFence })]
        public void MalformedBuffer_Throws(uint[] buffer)
        {
            var packetizer = Packetizer(buffer);

            Assert.Throws<RdpiInputPacketizerException>(() => packetizer.GetNext());
        }

        [Fact]
        public void IsBcaSyntaxCorrect_TellsAGoodBcaFromAMalformedOne_AndLeavesTheParseAsItWas()
        {
            // The packetizer's own buffer carries 0x22 so the test can show that checking other
            // BCAs neither consumed nor altered it.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x22, TaskFence, JobFence });

            Assert.True(packetizer.IsBcaSyntaxCorrect(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x11, TaskFence, JobFence }));
            // Job 3 is new, with no prerequisites and a bare task, then a job fence without a task
            // fence, which the parser rejects.
            Assert.False(packetizer.IsBcaSyntaxCorrect(new uint[] { 0x00030100, 0xFFFFFFFF, 0x00030100, JobFence }));

            // Only the system job 0xFFFF is open, so the checked BCAs left no job behind.
            Assert.Equal(new uint[] { 0xFFFF }, packetizer.OpenJobIds);
            Assert.Equal(new uint[] { 0x22 }, packetizer.GetNext().Tsubs[0].TsubPayload.Data);
        }

        [Fact]
        public void CloseJob_RemovesAnOpenJobAndIgnoresAnUnknownOne()
        {
            // GetNext leaves job 2 open because the buffer has no fences.
            var packetizer = Packetizer(new uint[] { 0x00020100, 0xFFFFFFFF, 0x00030100, 0x00000000, 0x11 });
            packetizer.GetNext();

            packetizer.CloseJob(2);
            packetizer.CloseJob(9);

            Assert.Equal(new uint[] { 0xFFFF }, packetizer.OpenJobIds);
        }

        [Theory]
        [InlineData(eInputDwordState.TsubPayload)]
        [InlineData(eInputDwordState.EOF)]
        public void CreateRdpiDword_RejectsAPayloadWithoutItsHeaderAndEof(eInputDwordState state)
        {
            uint[] buffer = { 0x11 };
            RdpiPacket packet = new RdpiPacket();

            // A payload state with no header before it, or the end state, must fail on the
            // one-word buffer rather than produce a dword.
            Assert.Throws<RdpiInputPacketizerException>(() => RdpiDwordFactory.CreateRdpiDword(state, ref buffer, ref packet));
        }

        /// <summary>
        /// Edge values of each group as the tests expect them: jtag at 0x06 and 0x08 but not 0x05;
        /// preq at 0x09 and 0x0A; write-back at 0x10, 0x21, 224 and 239; hardware debug input from
        /// 208 to 223; hardware debug write-back from 224 to 239, which also count as write-back;
        /// none at 207, 240 or 0xFF.
        /// </summary>
        [Theory]
        [InlineData(0x05, false, false, false, false, false)]
        [InlineData(0x06, true, false, false, false, false)]
        [InlineData(0x08, true, false, false, false, false)]
        [InlineData(0x09, false, true, false, false, false)]
        [InlineData(0x0A, false, true, false, false, false)]
        [InlineData(0x10, false, false, true, false, false)]
        [InlineData(0x21, false, false, true, false, false)]
        [InlineData(207, false, false, false, false, false)]
        [InlineData(208, false, false, false, true, false)]
        [InlineData(209, false, false, false, true, false)]
        [InlineData(216, false, false, false, true, false)]
        [InlineData(223, false, false, false, true, false)]
        [InlineData(224, false, false, true, false, true)]
        [InlineData(239, false, false, true, false, true)]
        [InlineData(240, false, false, false, false, false)]
        [InlineData((int)eInputTsubType.NULL, false, false, false, false, false)]
        public void TsubTypeGroups_HoldAtTheEdgesOfTheirRanges(int type, bool jtag, bool preq, bool writeBack, bool hwDebugIn, bool hwDebugWb)
        {
            Tsub tsub = new Tsub { InputTsubType = (eInputTsubType)type };

            Assert.Equal((jtag, preq, writeBack, hwDebugIn, hwDebugWb),
                         (tsub.IsJtagType(), tsub.IsPreqType(), tsub.IsWriteBackType(), tsub.IsHwDebugInType(), tsub.IsHwDebugWbType()));
        }
    }
}
