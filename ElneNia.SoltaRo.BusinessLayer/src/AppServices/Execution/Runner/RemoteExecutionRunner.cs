/*
 * Runs one execution in a separate process by starting the web app assembly under dotnet, with
 * command-line arguments for app mode, repository, workspace, execution id and mode. Execute
 * blocks until that child exits, collects its stdout and stderr, logs both, and then returns an
 * already completed task. Cancel shares the _remoteProcess field with Execute. It polls that field
 * once a second and kills the child only if Execute has not cleared it within about a minute.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class RemoteExecutionRunner : IExecutionRunner
{
    private readonly string _runnerAppMode;
    private readonly string _repoPathOrCustomerId;
    private readonly ILogger _logger;

    /// <summary>
    /// Set while a child process runs and cleared when Execute finishes; Cancel reads it from a
    /// pool thread.
    /// </summary>
    private Process? _remoteProcess;

    public RemoteExecutionRunner(string runnerAppMode, string repoPathOrCustomerId, ILogger logger)
    {
        _runnerAppMode = runnerAppMode;
        _repoPathOrCustomerId = repoPathOrCustomerId;
        _logger = logger;
    }

    public Task Execute(string executionId, string workspaceId,
        RemoteRunnerExecutionModeEnum executionMode, bool verboseLogging)
    {
        var runnerPath = Path.Combine(Utility.GetCodeBasePath(), "ElneNia.SoltaRo.WebApp.dll");
        // Checked up front, so a missing assembly fails here with its path in the message.
        if (!File.Exists(runnerPath))
        {
            throw new Exception($"Unable to find External Runner Process at {runnerPath}.");
        }

        // Only Writeback and Distribution map to a --mode value; any other enum value throws
        // before a process is started.
        var mode = executionMode switch
        {
            RemoteRunnerExecutionModeEnum.Writeback => "writeback",
            RemoteRunnerExecutionModeEnum.Distribution => "distribution",
            _ => throw new Exception("Invalid execution mode")
        };

        using var p = new Process();
        _remoteProcess = p;

        p.EnableRaisingEvents = true;
        p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;
        p.StartInfo.UseShellExecute = false;
        // The web app runs again under the dotnet host that runs this process.
        p.StartInfo.FileName = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        p.StartInfo.ArgumentList.Add(runnerPath);
        p.StartInfo.ArgumentList.Add($"--appmode={_runnerAppMode}");
        p.StartInfo.ArgumentList.Add($"--repo={_repoPathOrCustomerId}");
        p.StartInfo.ArgumentList.Add($"--workspace={workspaceId}");
        p.StartInfo.ArgumentList.Add($"--id={executionId}");
        p.StartInfo.ArgumentList.Add($"--mode={mode}");
        if (verboseLogging)
        {
            p.StartInfo.ArgumentList.Add("-logging");
        }

        var output = new StringBuilder();
        var error = new StringBuilder();

        using var outputWaitHandle = new AutoResetEvent(false);
        using var errorWaitHandle = new AutoResetEvent(false);

        // A null Data value marks the end of the stream; the handle is set then, so the code after
        // WaitForExit can tell that every line has been appended.
        p.OutputDataReceived += (sender, e) =>
        {
            if (e.Data == null)
            {
                // ReSharper disable once AccessToDisposedClosure
                outputWaitHandle.Set();
            }
            else
            {
                output.AppendLine(e.Data);
            }
        };
        p.ErrorDataReceived += (sender, e) =>
        {
            if (e.Data == null)
            {
                // ReSharper disable once AccessToDisposedClosure
                errorWaitHandle.Set();
            }
            else
            {
                error.AppendLine(e.Data);
            }
        };

        p.Start();

        // Reading starts right after Start, so neither redirected pipe is left unread while the
        // child runs.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        p.WaitForExit();

        // Write out the redirected stdout and stderr for the external process
        if (outputWaitHandle.WaitOne() && errorWaitHandle.WaitOne())
        {
            _logger.LogDebug($"{executionId} - STDERR");
            _logger.LogDebug(error.ToString());

            _logger.LogDebug($"{executionId} - STDOUT");
            _logger.LogDebug(output.ToString());
        }

        // Clearing the field lets a pending Cancel see that the child finished and skip the kill.
        _remoteProcess = null;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once; the waiting and the kill happen on a pool task.
    /// </summary>
    public void Cancel()
    {
        _ = Task.Run(async () =>
        {
            // Wait a max of 60 seconds for the current process to complete nicely
            // We have to do this, because if the process is running stuff for the main webapp server
            // then you may be killing in the middle of it performing some safety critical function.
            var cancelTimeout = 60;
            // The post-decrement test runs the loop for counter values 60 down to 0, with a
            // one-second delay each, so the child gets about a minute to finish before Kill.
            while (cancelTimeout-- >= 0)
            {
                await Task.Delay(1000);
                if (_remoteProcess == null)
                {
                    break;
                }
            }

            // Kill the remote process by force
            _remoteProcess?.Kill();
        });
    }
}
