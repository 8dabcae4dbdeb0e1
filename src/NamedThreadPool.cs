using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Intel.DAL.ResourcePools
{
    /// <summary>
    /// Background worker threads, named after the pool, that run queued work items in order.
    /// </summary>
    public class NamedThreadPool
    {
        private readonly string _name;
        private readonly BlockingCollection<KeyValuePair<WaitCallback, object>> _workItems = new BlockingCollection<KeyValuePair<WaitCallback, object>>();
        private int _threadCount;

        internal NamedThreadPool(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Starts workers until the pool has at least count of them.
        /// </summary>
        public void RequestMinCapacity(int count)
        {
            lock (_workItems)
            {
                for (; _threadCount < count; _threadCount++)
                {
                    new Thread(_RunWorkItems) { Name = _name, IsBackground = true }.Start();
                }
            }
        }

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            _workItems.Add(new KeyValuePair<WaitCallback, object>(callback, state));
        }

        private void _RunWorkItems()
        {
            foreach (KeyValuePair<WaitCallback, object> workItem in _workItems.GetConsumingEnumerable())
            {
                workItem.Key(workItem.Value);
            }
        }
    }
}
