using System.Linq;

namespace DataRecoveryDLL
{
    /// <summary>
    /// Plain holder with public fields and no checks; callers keep Start, Offset and Size
    /// consistent, since nothing here validates their relationship.
    /// </summary>
    public class StorageInfo
    {
        /// <summary>
        /// Absolute byte offset (from Real World beginning!) to start reading from
        /// </summary>
        public ulong Offset;
        /// <summary>
        /// Absolute byte offset (from Real World beginning)  where data begins.
        /// </summary>
        public ulong Start;
        /// <summary>
        /// Size of given storage
        /// </summary>
        public ulong Size; //size of storage, not including offset
    }
}
