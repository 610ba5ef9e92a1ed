/*
 * Exception type that passes its message straight to the base Exception.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class UnsupportedReportException : Exception
{
    public UnsupportedReportException(string msg) : base(msg)
    {
    }
}
