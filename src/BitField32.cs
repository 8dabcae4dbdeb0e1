namespace Intel.DAL.Common.BinaryUtilities
{
    /// <summary>
    /// A run of bits inside a 32-bit word, given by its offset from bit 0 and its size.
    /// </summary>
    public class BitField32
    {
        private readonly int _offset;
        private readonly uint _mask;

        public BitField32(int offset, int size)
        {
            _offset = offset;
            Size = size;
            _mask = size >= 32 ? uint.MaxValue : (1u << size) - 1;
        }

        public int Size { get; private set; }

        /// <summary>
        /// Returns the field's bits shifted down to bit 0.
        /// </summary>
        public uint Get(uint dword)
        {
            return (dword >> _offset) & _mask;
        }

        /// <summary>
        /// Clears the field and writes value masked to the field's size; other bits are untouched.
        /// </summary>
        public void Set(ref uint dword, uint value)
        {
            dword = (dword & ~(_mask << _offset)) | ((value & _mask) << _offset);
        }
    }
}
