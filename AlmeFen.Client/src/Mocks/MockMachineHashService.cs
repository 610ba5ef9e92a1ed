/*
 * Returns fixed, settable strings as the machine hash and name, so each call sees the same value
 * until a test changes them.
 */
using AlmeFen.Client.Interfaces;

namespace AlmeFen.Client.Mocks
{
    public class MockMachineHashService : IMachineHashService
    {
        public string GetMachineHash()
        {
            return MockMachineHash;
        }

        public string GetMachineName()
        {
            return MockMachineName;
        }

        public string MockMachineHash { get; set; } = "DEFAULT MockMachineHash";
        public string MockMachineName { get; set; } = "DEFAULT MockMachineName";
    }
}
