using System;
using System.Collections.Generic;

namespace ElneNia.HttpRecorder.Repositories.HAR;

/// <summary>
/// An HTTP archive (HAR 1.2): the recorded requests and responses of one exchange or more, as the
/// archive database stores them and the diagnostics view shows and downloads them.
/// </summary>
public class HttpArchive
{
    public Log Log { get; set; } = new();
}

public class Log
{
    public string Version { get; set; } = "1.2";

    public Creator Creator { get; set; } = new();

    public List<Entry> Entries { get; set; } = new();
}

public class Creator
{
    public string Name { get; set; } = "ElneNia.HttpRecorder";

    public string Version { get; set; } = "1.0";
}

public class Entry
{
    public DateTimeOffset StartedDateTime { get; set; }

    /// <summary>Total time of the exchange in milliseconds.</summary>
    public double Time { get; set; }

    public Request Request { get; set; } = new();

    public Response Response { get; set; } = new();

    public Timings Timings { get; set; } = new();
}

public class Request
{
    public string Method { get; set; }

    public Uri Url { get; set; }

    public string HttpVersion { get; set; }

    public List<Header> Headers { get; set; } = new();

    public List<Cookie> Cookies { get; set; } = new();

    public PostData PostData { get; set; }
}

public class Response
{
    public int Status { get; set; }

    public string StatusText { get; set; }

    public string HttpVersion { get; set; }

    public string RedirectUrl { get; set; } = string.Empty;

    public List<Header> Headers { get; set; } = new();

    public List<Cookie> Cookies { get; set; } = new();

    public Content Content { get; set; } = new();
}

public class Header
{
    public string Name { get; set; }

    public string Value { get; set; }
}

public class Cookie
{
    public string Name { get; set; }

    public string Value { get; set; }

    public override string ToString() => $"{Name}={Value}";
}

public class PostData
{
    public string MimeType { get; set; }

    public string Text { get; set; }
}

public class Content
{
    public long Size { get; set; }

    public string MimeType { get; set; }

    public string Text { get; set; }
}

/// <summary>Times of the exchange's phases in milliseconds.</summary>
public class Timings
{
    public double Send { get; set; }

    public double Wait { get; set; }

    public double Receive { get; set; }
}
