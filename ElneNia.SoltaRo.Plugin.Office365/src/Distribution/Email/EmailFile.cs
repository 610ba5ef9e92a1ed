/*
 * Holds one attachment's name, size in megabytes and content, keeping the content either in a
 * stream from the factory or in a temp file. SetFileStream must run first, because both
 * SendStreamToTempStorage and GetFileStream use the stream it creates. SendStreamToTempStorage
 * moves the content to disk. The next GetFileStream loads it back, deletes the file and returns
 * the stream.
 */
using System;
using System.IO;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email
{
    public class EmailFile
    {
        private readonly StreamFactory _streamFactory;
        private readonly ITempFileService _tempFileService;

        /// <summary>
        /// Null after SendStreamToTempStorage until GetFileStream reloads it from the temp file.
        /// </summary>
        private Stream _stream;
        /// <summary>
        /// Non-empty only between SendStreamToTempStorage and the next GetFileStream call.
        /// </summary>
        private string _tempFile;

        public string OutputFileName { get; set; }
        /// <summary>
        /// Set only by SetFileStream, from the length of the copied stream.
        /// </summary>
        public double FileSize { get; private set; }


        public EmailFile(StreamFactory streamFactory, ITempFileService tempFileService)
        {
            _streamFactory = streamFactory;
            _tempFileService = tempFileService;
        }

        public void SetFileStream(Stream stream)
        {
            _stream = _streamFactory.CreateStream();
            stream.CopyTo(_stream, true);
            FileSize = ConvertBytesToMegabytes(_stream.Length);

        }

        public Stream GetFileStream()
        {
            // When a temp file is pending, the content is reloaded from it. The file is then
            // deleted and the path cleared, so later calls reuse the in-memory stream.
            if (!string.IsNullOrEmpty(_tempFile))
            {
                if (!File.Exists(_tempFile))
                {
                    throw new Exception("Bad StateEnum - GetFileStream failed, missing temp file " + _tempFile);
                }

                _stream = _streamFactory.CreateStream();
                _stream.LoadFromFile(_tempFile);
                File.Delete(_tempFile);
                _tempFile = null;
            }

            if (_stream == null)
            {
                throw new Exception("Bad StateEnum - GetFileStream failed, stream is null");
            }

            _stream.Rewind();

            return _stream;
        }

        public void SendStreamToTempStorage()
        {
            _tempFile = _tempFileService.CreateTempFile("");
            _stream.SaveToFile(_tempFile);
            _stream.SafeDispose();
            _stream = null;
        }


        private static double ConvertBytesToMegabytes(long bytes)
        {
            // Divides by 1024 twice: 2,097,152 bytes gives 2048 KB, which is 2.0 MB.
            return (bytes / 1024f) / 1024f;
        }
    }
}
