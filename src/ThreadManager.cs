/*
 * Keeps one NamedThreadPool per name in a locked dictionary, so every caller asking for the same
 * name, from any thread, gets the same pool.
 */
using System.Collections.Generic;
using Intel.DAL.ResourcePools;

namespace Intel.DAL.Common.Utils
{
    /// <summary>
    /// Hands out one NamedThreadPool per name for the whole process.
    /// </summary>
    public static class ThreadManager
    {
        private static readonly Dictionary<string, NamedThreadPool> _pools = new Dictionary<string, NamedThreadPool>();

        public static NamedThreadPool GetNamedThreadPool(string name)
        {
            lock (_pools)
            {
                NamedThreadPool pool;
                // A new name creates its pool here; no workers start until RequestMinCapacity is
                // called.
                if (!_pools.TryGetValue(name, out pool))
                {
                    pool = new NamedThreadPool(name);
                    _pools.Add(name, pool);
                }
                return pool;
            }
        }
    }
}
