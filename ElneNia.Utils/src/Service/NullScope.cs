using System;

namespace ElneNia.Utils.Service
{
    /// <summary>
    /// Logging scope that does nothing
    /// </summary>
    public class NullScope : IDisposable
    {
        /// <summary>
        /// Nothing to release; returned so callers can dispose scopes without a null check.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
