/*
 * Checks RdpiOutputPacketizer by queueing output packets and comparing the words the shared
 * fixture captures from each SendNext call. Signal, discovery and write-back packets are checked
 * word by word against the OutputFields layout, and rejected packets are shown to send nothing
 * while later packets still go out. Sending happens on other threads, so every check waits on the
 * fixture for the next captured call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using Intel.DAL.Services.Rdpi.Private.Packetizers.Impl;
using Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl;
using Xunit;

namespace RdpiPacketizers.Tests
{
    /// <summary>
    /// The output queue is one per process, so all output tests share one packetizer and the
    /// server that captures what it sends.
    /// </summary>
    public class OutputFixture : IRdpiTrafficServer
    {
        /// <summary>
        /// SendNext runs off the test thread, so captured calls pass through a blocking collection
        /// that NextSent can wait on.
        /// </summary>
        private readonly BlockingCollection<uint[]> _sent = new BlockingCollection<uint[]>();
        public readonly RdpiOutputPacketizer Packetizer;

        public OutputFixture() { Packetizer = new RdpiOutputPacketizer(this); }
        public uint[] RecvNext() { return null; }
        public void SendNext(List<uint[]> data) { _sent.Add(data.SelectMany(words => words).ToArray()); }

        /// <summary>
        /// The words of the next SendNext call, waiting for them at most ten seconds.
        /// </summary>
        public uint[] NextSent()
        {
            uint[] words;
            Assert.True(_sent.TryTake(out words, TimeSpan.FromSeconds(10)), "Nothing was sent.");
            return words;
        }
    }

    public class RdpiOutputPacketizerTests : IClassFixture<OutputFixture>
    {
        const uint Finalizer = 0x29303329;
        static readonly uint[] Capabilities = { 0xC1, 0xC2 };
        static readonly RdpiPod[] Pods =
        {
            new RdpiPod { LogicalId = 1, PhysicalId = 11, PodType = 2, VendorID = 3, LinkType = 4, FPGAVersion = 5, BoardIpn = 6, DriverVersion = 7, ServerCapabilities = 8 },
            new RdpiPod { LogicalId = 2, PhysicalId = 12, PodType = 9, VendorID = 10, LinkType = 14, FPGAVersion = 15, BoardIpn = 16, DriverVersion = 17, ServerCapabilities = 18 },
        };
        private readonly OutputFixture _fixture;

        public RdpiOutputPacketizerTests(OutputFixture fixture) { _fixture = fixture; }

        class TestStream : IDataStream
        {
            private readonly Queue<uint[]> _reads;
            public string ReadThreadName;
            public TestStream(long? maxDataAvailableSize, params uint[][] reads) { MaxDataAvailableSize = maxDataAvailableSize; _reads = new Queue<uint[]>(reads); }
            public long? MaxDataAvailableSize { get; private set; }
            public uint[] Read() { ReadThreadName = Thread.CurrentThread.Name; return _reads.Count > 0 ? _reads.Dequeue() : null; }
        }

        /// <summary>
        /// Waits for exactly one SendNext, so a packet sent in several calls needs further NextSent
        /// calls for the rest.
        /// </summary>
        uint[] Send(IOutputPacket packet)
        {
            _fixture.Packetizer.SendOutputPacket(packet);
            return _fixture.NextSent();
        }

        static uint[] PodWords(RdpiPod pod, uint tsubType, uint tsubId)
        {
            // Expected words per pod: 0xFFFF0000, then a header with the logical id in bits 28 to
            // 31, the tsub id, the type and length 8, so nine words follow: type and vendor, the
            // pod fields, then the two capability words.
            return new uint[] { 0xFFFF0000, pod.LogicalId << 28 | tsubId << 24 | tsubType << 16 | 8, pod.PodType << 8 | pod.VendorID, pod.PhysicalId,
                                pod.LinkType, pod.FPGAVersion, pod.BoardIpn, pod.DriverVersion, pod.ServerCapabilities, 0xC1, 0xC2 };
        }

        static WBOutputPacket WriteBack(TestStream stream)
        {
            return new WBOutputPacket { JobId = 2, TaskId = 3, PodId = 1, TsubType = eOutputTsubType.CoverageData, Stream = stream };
        }

        [Fact]
        public void SignalPacket_IsFramedWithOrWithoutPayload()
        {
            // Job 2, task 3 gives 0x00020003; pod 1, tsub 0, type 5 and length 3 − 1 = 2 give
            // 0x10050002.
            Assert.Equal(new uint[] { 0x00020003, 0x10050002, 0xA, 0xB, 0xC, Finalizer },
                         Send(new SignalOutputPacket { JobId = 2, TaskId = 3, PodId = 1, TsubType = eOutputTsubType.CoverageData, PayloadData = new uint[] { 0xA, 0xB, 0xC } }));
            // With no payload the length field is 0xFFFF.
            Assert.Equal(new uint[] { 0x00010000, 0x0001FFFF, Finalizer },
                         Send(new SignalOutputPacket { JobId = 1, TsubType = eOutputTsubType.Heartbeat }));
        }

        [Fact]
        public void DiscoveryPacket_DescribesEveryPodAndEndsOnOneFinalizer()
        {
            // Both pods go out in one call with tsub ids 0 and 1 and type 3, and one finalizer
            // ends the whole packet; with no pods only 0xFFFF0000 and the finalizer are sent.
            Assert.Equal([.. PodWords(Pods[0], 3, 0), .. PodWords(Pods[1], 3, 1), Finalizer],
                         Send(new DiscoveryOutputPacket { TsubType = eOutputTsubType.PodDiscovery, XdpaPods = Pods, BuilderCapabilities = Capabilities }));
            Assert.Equal(new uint[] { 0xFFFF0000, Finalizer },
                         Send(new DiscoveryOutputPacket { TsubType = eOutputTsubType.PodDiscovery, XdpaPods = new RdpiPod[0], BuilderCapabilities = Capabilities }));
        }

        [Fact]
        public void PodConnectAndDisconnect_DescribeTheFirstPod()
        {
            Assert.Equal([.. PodWords(Pods[0], 3, 0), Finalizer],
                         Send(new DiscoveryOutputPacket { TsubType = eOutputTsubType.PodConnected, XdpaPods = Pods, BuilderCapabilities = Capabilities }));
            // Disconnect sends pod 1, type 4 and the empty length 0xFFFF, and needs no
            // capabilities.
            Assert.Equal(new uint[] { 0xFFFF0000, 0x1004FFFF, Finalizer },
                         Send(new DiscoveryOutputPacket { TsubType = eOutputTsubType.PodDisconnected, XdpaPods = Pods }));
        }

        [Fact]
        public void WriteBackStream_SendsEachReadThenTheEndHeaderAndFinalizer_OnTheCorePool()
        {
            // A null maximum size makes the packetizer read until Read returns null.
            TestStream stream = new TestStream(null, new uint[] { 0x11, 0x22 }, new uint[] { 0x33 });

            _fixture.Packetizer.SendOutputPacket(WriteBack(stream));

            // Each read is a separate call with its own header; the null read then brings a header
            // with length 0xFFFF and the finalizer.
            Assert.Equal(new uint[] { 0x00020003, 0x10050001, 0x11, 0x22 }, _fixture.NextSent());
            Assert.Equal(new uint[] { 0x00020003, 0x10050000, 0x33 }, _fixture.NextSent());
            Assert.Equal(new uint[] { 0x00020003, 0x1005FFFF, Finalizer }, _fixture.NextSent());
            // The reads ran on a worker of the pool named DALCORE, as NamedThreadPool names its
            // threads after the pool.
            Assert.Equal("DALCORE", stream.ReadThreadName);
        }

        [Fact]
        public void WriteBackStream_EndsOnItsMaximumSize_WithTheLastReadBesideTheFinalizer()
        {
            // Maximum size 3 is reached after the second read, so the finalizer rides with 0x33
            // and 0x44 is never sent.
            _fixture.Packetizer.SendOutputPacket(WriteBack(new TestStream(3, new uint[] { 0x11, 0x22 }, new uint[] { 0x33 }, new uint[] { 0x44 })));

            Assert.Equal(new uint[] { 0x00020003, 0x10050001, 0x11, 0x22 }, _fixture.NextSent());
            Assert.Equal(new uint[] { 0x00020003, 0x10050000, 0x33, Finalizer }, _fixture.NextSent());
        }

        [Fact]
        public void WriteBackRead_LongerThanTheLengthField_IsSplitIntoCountedChunks()
        {
            // A length of 0xFFFE counts 65535 words, the most one header carries since 0xFFFF
            // means no payload, so this 65536-word read needs two headers.
            uint[] read = Enumerable.Range(0, 65536).Select(i => (uint)i).ToArray();

            _fixture.Packetizer.SendOutputPacket(WriteBack(new TestStream(read.Length, read)));

            // The second header carries tsub id 1 and length 0 for the last word, 65535, and the
            // finalizer follows in the same call.
            Assert.Equal([0x00020003, 0x1005FFFE, .. read.Take(65535), 0x00020003, 0x11050000, 65535, Finalizer], _fixture.NextSent());
        }

        /// <summary>
        /// Each packet breaks one rule: a job id above 16 bits, discovery without capabilities,
        /// discovery with the Heartbeat type, and a stream yielding two words where its maximum is
        /// one.
        /// </summary>
        public static TheoryData<IOutputPacket> RejectedPackets = new TheoryData<IOutputPacket>
        {
            new SignalOutputPacket { JobId = 0x10000, TsubType = eOutputTsubType.CoverageData },
            new DiscoveryOutputPacket { TsubType = eOutputTsubType.PodDiscovery, XdpaPods = Pods },
            new DiscoveryOutputPacket { TsubType = eOutputTsubType.Heartbeat, XdpaPods = Pods, BuilderCapabilities = Capabilities },
            WriteBack(new TestStream(1, new uint[] { 0x11, 0x22 })),
        };

        [Theory]
        [MemberData(nameof(RejectedPackets))]
        public void RejectedPacket_IsDroppedAndThePacketAfterItStillGoesOut(IOutputPacket rejected)
        {
            _fixture.Packetizer.SendOutputPacket(rejected);

            // Had the rejected packet sent anything, NextSent would return those words here
            // instead of job 5's.
            Assert.Equal(new uint[] { 0x00050000, 0x0005FFFF, Finalizer },
                         Send(new SignalOutputPacket { JobId = 5, TsubType = eOutputTsubType.CoverageData }));
        }
    }
}
