/*
 * Wraps the output element of an account export. CreateInstance returns null for a missing node,
 * which lets callers tell "no output" apart from "no accounts". Otherwise the private constructor
 * reads the sequence number and the top-level accounts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static ElneNia.Utils.Static.XmlExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;

public class AIAccountOutput
{
    public AIAccountOutput()
    {
    }

    public static AIAccountOutput CreateInstance(XmlNode node)
    {
        if (node == null)
            return null;
        return new AIAccountOutput(node);
    }

    public int SeqNo { get; set; }

    public List<AIAccount> Accounts;

    private AIAccountOutput(XmlNode node)
    {
        // SeqNo is -1 when accounts/@seqNo is absent.
        SeqNo = node.Select("accounts/@seqNo", -1);
        Accounts = node?.SelectNodes("accounts/account")?
                        .OfType<XmlNode>()
                        .Select(x => new AIAccount(x))
                        .ToList()
                   ?? new List<AIAccount>();
    }
}
