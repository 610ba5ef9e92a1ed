/*
 * Internal contract for a type that exposes the parser used to package its request body.
 */
using System.Net.Http;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    internal interface IRequestParseable<in T, TU>
        where T : class
        where TU : HttpContent
    {
        IRequestParser<T, TU> RequestParser { get; }
    }
}
