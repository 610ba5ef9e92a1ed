/*
 * Read-only snapshot of a server's settings, ports, security and CAM options, built through the
 * internal constructor, which copies each argument into a get-only property. The private
 * parameterless constructor is reached only by chaining, so code outside the assembly cannot
 * create an empty instance.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

public class ServerConfiguration
{
    private ServerConfiguration()
    {
    }

    internal ServerConfiguration(string adminHost, string version, uint port, uint clientPort, uint restPort,
        ServerAuthenticationMode securityMode, bool usesIntegratedSecurity, string servicePrincipalName,
        string packageName, string camUri, List<string> clientCamUris, string webCamUri, uint camPassportInterval,
        bool allowSeparateNAndCRules, string distributedOutputDir, bool disableSandboxing, bool jobQueuing,
        bool forceReevaluationOfFeeders, string databaseDirectory, bool unicodeUpperLowerCase) : this()
    {
        AdminHost = adminHost;
        ProductVersion = Version.TryParse(version, out var parsedVersion) ? parsedVersion : null;
        // Port numbers are stored as given, with no range check.
        NonRestServerPortNumber = port;
        NonRestClientPortNumber = clientPort;
        RestPortNumber = restPort;
        SecurityMode = securityMode;
        UsesIntegratedSecurity = usesIntegratedSecurity;
        ServicePrincipalName = servicePrincipalName;
        SecurityPackageName = packageName;
        ServerCamUri = camUri;
        // The list reference itself is stored, not a copy, so later changes the caller makes to
        // that List show through the read-only ClientCamUris view.
        ClientCamUris = clientCamUris;
        WebCamUri = webCamUri;
        CamPingPassportInterval = camPassportInterval;
        AllowSeparateNAndCRules = allowSeparateNAndCRules;
        DistributedOutputDirectory = distributedOutputDir;
        DisableSandboxing = disableSandboxing;
        JobQueuing = jobQueuing;
        ForceReevaluationOfFeeders = forceReevaluationOfFeeders;
        DatabaseDirectory = databaseDirectory;
        UnicodeUpperLowerCase = unicodeUpperLowerCase;
    }

    public string AdminHost { get; }

    public Version ProductVersion { get; }

    public uint NonRestServerPortNumber { get; }

    public uint NonRestClientPortNumber { get; }

    public uint RestPortNumber { get; }

    public ServerAuthenticationMode SecurityMode { get; }

    public bool UsesIntegratedSecurity { get; }

    public string ServicePrincipalName { get; }

    public string SecurityPackageName { get; }

    public IReadOnlyList<string> ClientCamUris { get; }

    public string WebCamUri { get; }

    public string ServerCamUri { get; }

    public uint CamPingPassportInterval { get; }

    public bool AllowSeparateNAndCRules { get; }

    public string DistributedOutputDirectory { get; }

    public bool DisableSandboxing { get; }

    public bool JobQueuing { get; }

    public bool ForceReevaluationOfFeeders { get; }

    public string DatabaseDirectory { get; }

    public bool UnicodeUpperLowerCase { get; }
}
