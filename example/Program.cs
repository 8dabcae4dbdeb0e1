// A short caller of the RDPI packetizers. ConsoleTrafficServer stands in for the real traffic
// server: it reads one BCA a line from standard input and writes what is sent as lines of words.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;
using Intel.DAL.Services.Rdpi.Private.Packetizers.Impl;
using Intel.DAL.Services.Rdpi.Private.TrafficServer.Impl;
using log4net;

namespace RdpiExample
{
    /// <summary>
    /// Stands in for the real traffic server: each input line is one BCA of hex words separated by
    /// spaces, and each list handed to SendNext is written as one line of hex words.
    /// </summary>
    class ConsoleTrafficServer : IRdpiTrafficServer
    {
        public readonly ManualResetEventSlim Sent = new ManualResetEventSlim();

        public uint[] RecvNext()
        {
            string line = Console.ReadLine();
            return line == null ? null : line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => Convert.ToUInt32(word, 16)).ToArray();
        }

        public void SendNext(List<uint[]> data)
        {
            Console.WriteLine(Program.Hex(data.SelectMany(words => words).ToArray()));
            Sent.Set();
        }
    }

    static class Program
    {
        static void Main()
        {
            // Both packetizers log through this repository, so it must exist before they are built.
            LogManager.CreateRepository("PublicLogging");
            ConsoleTrafficServer server = new ConsoleTrafficServer();

            RdpiInputPacketizer inputPacketizer = new RdpiInputPacketizer(server);
            while (true)
            {
                RdpiPacket packet;
                try
                {
                    packet = inputPacketizer.GetNext();
                }
                catch (RdpiInputPacketizerException e)
                {
                    Console.WriteLine("Malformed BCA: " + e.Message);
                    continue;
                }
                if (packet == null)
                    break;
                Console.WriteLine("Job {0:X4} task {1:X4}: job pod {2} rsrc {3}, task pod {4} rsrc {5}, prerequisite {6:X4} [{7}], task complete {8}, job complete {9}, special job {10}",
                    packet.JobId, packet.TaskId, packet.JobPodSelector, packet.JobRsrc, packet.TaskPodSelector, packet.TaskRsrc,
                    packet.JobPrId, Hex(packet.JobPrerequisites?.Data), packet.TaskCompleteFlag, packet.JobCompleteFlag, packet.SpecialJob);
                foreach (Tsub tsub in packet.Tsubs)
                    Console.WriteLine("  tsub {0} {1}: {2}", tsub.TsubId, tsub.InputTsubType, Hex(tsub.TsubPayload?.Data));
            }

            RdpiOutputPacketizer outputPacketizer = new RdpiOutputPacketizer(server);
            outputPacketizer.SendOutputPacket(new SignalOutputPacket { JobId = 1, TsubType = eOutputTsubType.Heartbeat });
            if (!server.Sent.Wait(TimeSpan.FromSeconds(10)))
                Console.WriteLine("The heartbeat was not sent in time.");
        }

        public static string Hex(uint[] words)
        {
            return words == null ? "" : string.Join(" ", words.Select(word => word.ToString("X8")));
        }
    }
}
