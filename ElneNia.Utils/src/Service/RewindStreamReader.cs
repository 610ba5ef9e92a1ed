using ElneNia.Utils.Static;
using System.IO;
using System.Text;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Creates a stream reader that can automagically rewind a stream so that it can be re-read without needful fuss
    /// </summary>
    public class RewindStreamReader
        : StreamReader
    {
        /// <summary>
        /// Reads UTF-8, detecting a byte order mark, and leaves the stream open when the reader is
        /// disposed. Readable streams are rewound before reading starts.
        /// </summary>
        public RewindStreamReader(Stream stream)
            : base(stream, Encoding.UTF8, true, 1024, true)
        {
            if (stream.CanRead)
                stream.Rewind();
        }
    }
}
