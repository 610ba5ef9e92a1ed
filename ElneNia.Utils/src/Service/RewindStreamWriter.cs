using ElneNia.Utils.Static;
using System.IO;
using System.Text;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Creates a stream writer that rewinds the stream after each flush so that it can be re-read without needful fuss
    /// </summary>
    public class RewindStreamWriter
        : StreamWriter
    {
        /// <summary>
        /// Writes UTF-8 through a 1024-character buffer and leaves the stream open when the writer
        /// is disposed.
        /// </summary>
        public RewindStreamWriter(Stream stream)
            : base(stream, Encoding.UTF8, 1024, true)
        {
        }

        public override void Flush()
        {
            try
            {
                base.Flush();
            }
            finally
            {
                // Rewind is in the finally block, so it also runs when the flush throws. Streams
                // that cannot seek are left where they are.
                if (BaseStream.CanSeek)
                    BaseStream.Rewind();
            }
        }
    }
}
