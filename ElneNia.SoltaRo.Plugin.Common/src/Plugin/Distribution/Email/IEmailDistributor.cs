/*
 * Email distributor that can hold deferred emails and send them later. Combine takes another
 * distributor and returns a bool, and job name properties track the source and combining jobs.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Email
{
    public interface IEmailDistributor
    {
        bool CombineEmails { get; }
        bool Combine(IEmailDistributor otherDistributor);
        Task SendDeferredEmails(ILogger logger, StreamFactory streamFactory, CancellationToken cancellationToken);
        bool HasDeferredEmails { get; }
        string SourceJobName { get; set; }
        string CombinedOnJobName { get; set; }
        string SourceJobUniqueName { get; set; }
    }
}
