/*
 * Keeps output packets in one static queue that every instance shares, while each instance signals
 * its own semaphore, so a consumer waiting on it wakes once per Enqueue.
 */
using System.Collections.Generic;
using System.Threading;
using Intel.DAL.Services.Rdpi.Private.Common.Impl;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    /// <summary>
    /// The process-wide queue of output packets; each Enqueue releases the semaphore once.
    /// </summary>
    internal class RdpiOutQueue
    {
        internal static Queue<IOutputPacket> _packetQueue = new Queue<IOutputPacket>();
        private readonly Semaphore _queueReady;

        public RdpiOutQueue(Semaphore queueReady)
        {
            _queueReady = queueReady;
        }

        public void Enqueue(IOutputPacket outputPacket)
        {
            lock (_packetQueue)
            {
                _packetQueue.Enqueue(outputPacket);
            }
            // Released after the lock is left; a consumer must wait on the semaphore before
            // Dequeue, since Queue.Dequeue throws when empty.
            _queueReady.Release();
        }

        public IOutputPacket Dequeue()
        {
            lock (_packetQueue)
            {
                return _packetQueue.Dequeue();
            }
        }
    }
}
