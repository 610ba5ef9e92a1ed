namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The defines the FIPS operation mode
/// </summary>
public enum FIPSOperationMode
{
    /// <summary>
    ///     Change TM1 ciphers to comply with FIPS-140 Level-1
    /// </summary>
    FIPS140Level1CiphersAndOperation = 1,

    /// <summary>
    ///     Change TM1 ciphers to comply with FIPS-140 Level-1
    /// </summary>
    FIPS140Level1Ciphers = 2,

    /// <summary>
    ///     Disable the FIPS mode.
    /// </summary>
    Disabled = 3
}
