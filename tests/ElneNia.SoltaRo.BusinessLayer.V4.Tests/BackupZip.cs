/*
 * Builds an in-memory v4 backup zip of four JSON entries for the load and restore tests, each
 * written as UTF-8 text. Callers pass (entry name, text) pairs that either replace a default entry
 * or add a new one, such as a workbook under SourceFiles. The returned stream is rewound and left
 * open for a ZipArchive in read mode.
 */
using System.IO.Compression;
using System.Text;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

/// <summary>
/// A v4 backup zip in the legacy shape: two global parameters, one report, one job whose step
/// sends e-mail, two recipients.
/// </summary>
internal static class BackupZip
{
    public static MemoryStream Create(params (string Name, string Text)[] replace)
    {
        // The binder only sees assemblies already loaded, so the plugins' types are touched first.
        _ = typeof(SaveSubsetValueModel).Assembly;
        _ = typeof(ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network.NetworkReportProviderSettings).Assembly;
        _ = typeof(V4.Database.V4RW.SaveModel.SaveVariableValueModel).Assembly;
        // The null check keeps KnownTypesBinder from being initialized again on later calls in the
        // same process.
        if (KnownTypesBinder.JsonSettings == null) KnownTypesBinder.Initialize(NullLogger.Instance);

        // The report's Region parameter has no ParamType, so its type has to come from the global
        // Region parameter. The step's OutputFileName and EmailSubject carry the %r%, %d% and
        // %param:Region% tokens that the restore upgrades.
        var entries = new Dictionary<string, string>
        {
            ["parameters.json"] = """
                [{"Name":"Region","ParamType":"Subset","ParamValue":"Region:All"},
                 {"Name":"Year","ParamType":"Static","ParamValue":"2024"}]
                """,
            ["reports.json"] = """
                [{"Name":"Sales","SourceFileName":"sales.xlsx","Worksheets":[{"Name":"Summary","Included":true,
                  "ParameterList":[{"Name":"Region","ParamValue":"Region:All","WorksheetLocation":"B2"},
                                   {"Name":"Chart","ParamType":"Variable","ParamValue":"ChartName:50","WorksheetLocation":"D4"}]}]}]
                """,
            ["jobs.json"] = """
                [{"Name":"Monthly","JobSteps":[{"Name":"Send","DestinationType":"Email","Reports":["Sales"],
                  "RecipientsList":["Ann","Bob"],"OutputFileName":"Sales %r% %d%",
                  "EmailSubject":"Sales for %param:Region%","EmailTo":"boss@example.com",
                  "Parameters":[{"ParameterName":"Region","ParameterValue":"Region:East","Collate":true}]}]}]
                """,
            ["recipients.json"] = """
                [{"Name":"Ann","EmailAddress":"ann@example.com","ParameterList":[{"ParameterName":"Region","ParameterValue":"Region:North"}]},
                 {"Name":"Bob","EmailAddress":"bob@example.com"}]
                """,
        };
        // Names match entries exactly, so a name not among the defaults adds an entry rather than
        // replacing one.
        foreach (var (name, text) in replace) entries[name] = text;

        var stream = new MemoryStream();
        // leaveOpen is true: disposing the archive writes the zip's central directory but keeps
        // the stream open for the caller.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
            {
                // Each entry's writer is disposed before the next entry is created, since an
                // archive in create mode allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(text);
            }
        }
        // Writing left the position at the end, so it is rewound for the reader.
        stream.Position = 0;
        return stream;
    }
}
