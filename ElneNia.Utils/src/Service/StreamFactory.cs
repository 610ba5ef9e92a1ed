using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Tracks every stream it hands out, so Cleanup can close the ones callers left open.
    /// </summary>
    public class StreamFactory : System.IDisposable
    {
        // let's keep every stream that has been opened so we can clean it up in case we didn't return on exception
        private ConcurrentBag<MemoryStream> _streams = new ConcurrentBag<MemoryStream>();

        /// <summary>
        /// Set to false to leave handed-out streams open when the factory is disposed.
        /// </summary>
        public bool CleanupStreamsOnDispose { get; set; } = true;

        public MemoryStream CreateStream()
        {
            var ms = new MemoryStream();

            _streams.Add(ms);

            return ms;
        }

        public void Cleanup()
        {
            // close all the streams
            foreach (var stream in _streams)
            {
                try
                {
                    // Streams that callers already closed can be closed again without error.
                    if (stream != null)
                        stream.Close();
                }
                catch
                {
                }
            }
            // clear the list of streams
            try
            {
                var newBag = new ConcurrentBag<MemoryStream>();
                // Replacing the bag drops every tracked reference, so the closed streams can be
                // collected.
                Interlocked.Exchange(ref _streams, newBag);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            if (CleanupStreamsOnDispose)
                Cleanup();
        }
    }
}
