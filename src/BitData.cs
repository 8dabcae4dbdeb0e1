using System;

namespace Intel.DAL.Common.BinaryUtilities
{
    /// <summary>
    /// Bits held in 32-bit words.
    /// </summary>
    public class BitData : DataStore
    {
        private uint[] _data;

        /// <summary>
        /// Setting the words sets BitSize to all of their bits.
        /// </summary>
        public uint[] Data
        {
            get { return _data; }
            set
            {
                _data = value;
                BitSize = value.Length * 32;
            }
        }

        /// <summary>
        /// Setting it resizes Data to hold that many bits, keeping the words already there.
        /// </summary>
        public int BitCapacity
        {
            get { return _data.Length * 32; }
            set { Array.Resize(ref _data, (value + 31) / 32); }
        }
    }
}
