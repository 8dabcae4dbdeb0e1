namespace Intel.DAL.Common.BinaryUtilities
{
    /// <summary>
    /// Base for stores of bits; BitSize is the number of bits in use.
    /// </summary>
    public abstract class DataStore
    {
        public int BitSize { get; set; }
    }
}
