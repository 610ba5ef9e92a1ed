/*
 * Creates a machine hash service instance; it takes no arguments.
 */
using AlmeFen.Client.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IMachineHashServiceFactory
{
    IMachineHashService CreateInstance();
}
