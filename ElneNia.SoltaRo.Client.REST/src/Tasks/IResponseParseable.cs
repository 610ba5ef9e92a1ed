/*
 * Internal contract for a type that exposes its response parser.
 */
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    internal interface IResponseParseable<TU>
        where TU : class
    {
        IResponseParser<TU> ResponseParser { get; }
    }
}
