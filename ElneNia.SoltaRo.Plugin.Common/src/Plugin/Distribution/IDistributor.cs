/*
 * Contract for a disposable distributor identified by ID and Name. Distribute takes the job and
 * the files to send, along with a stream factory, a temp file service, a logger and a cancellation
 * token. Settings move in and out through DistributionDetails, tokens are replaced through
 * ExecuteTokenizer, and ConnectionError and Test check the target.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution
{
    public interface IDistributor: IDisposable
    {
        string ID { get; }
        string Name { get; }
        /// <summary>
        /// The logger is optional and defaults to null.
        /// </summary>
        Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null);
        Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken);
        void ExecuteTokenizer(ITokenReplacer replacer);
        void SendErrorsFile(string errorsFile);
        DistributionDetails GetDistributionDetails();
        void LoadFromDistributionDetails(DistributionDetails details);

        void SetJobStepInfo(PropertyStorageBag distributorMetadata);

        Task Test();
    }
}
