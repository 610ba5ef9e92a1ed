namespace AlmeFen.Client.Interfaces
{
    /// <summary>
    /// Used to generate hash string of machine using cpuid, baseboard, disks serial numbers or similar versions.  
    /// </summary>
    public interface IMachineHashService
    {
        /// <summary>
        /// Create hash for current machine 
        /// </summary>
        /// <returns>Hash represented as string</returns>
        string GetMachineHash();
        /// <summary>
        /// Return the current machine name string
        /// </summary>
        /// <returns>System.Environment.MachineName</returns>
        string GetMachineName();
    }
}
