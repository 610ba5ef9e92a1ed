/*
 * A concrete batch that adds nothing to the base; the cancellation token defaults to none.
 */
using System.Net.Http;
using System.Threading;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class SimpleGetBatch : RESTGetBatchBase
    {
        internal SimpleGetBatch(RESTConnection connection, CancellationToken cancelToken = default) : base(connection, cancelToken) {}
    }
}
