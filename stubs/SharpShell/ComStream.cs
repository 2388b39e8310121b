// Stand-in for SharpShell's ComStream: here the host's COM stream is replaced by the selected
// item's bytes in memory.
using System.IO;

namespace SharpShell.Helpers
{
    /// <summary>
    /// A read-only, seekable stream over the selected item's bytes that carries the item's name.
    /// </summary>
    public class ComStream : MemoryStream
    {
        public ComStream(byte[] bytes, string name) : base(bytes, false)
        {
            Name = name;
        }

        /// <summary>
        /// The file name of the selected item.
        /// </summary>
        public string Name { get; }
    }
}
