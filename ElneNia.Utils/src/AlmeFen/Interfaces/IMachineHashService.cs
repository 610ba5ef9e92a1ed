/*
 * Supplies a machine identifier hash and the machine name that go into activation requests.
 */
namespace AlmeFen.Client.Interfaces
{
    public interface IMachineHashService
    {
        string GetMachineHash();
        string GetMachineName();
    }
}
