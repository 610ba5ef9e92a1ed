/*
 * Two restore contracts: one without arguments, one reading from a caller-supplied stream.
 */
using System.IO;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database;

public interface IDatabaseUpgradeService
{
    Task Restore();
}

public interface IDatabaseUpgradeServiceRw
{
    Task Restore(Stream stream);
}
