/*
 * Holds the Java runtime options: class path, JVM arguments and JVM path. All three are static
 * strings with no default, so they start null.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class JavaSettings
    {
        [StaticServerSetting]
        public string ClassPath { get; set; }
        [StaticServerSetting]
        public string JVMArgs { get; set; }
        [StaticServerSetting]
        public string JVMPath { get; set; }
    }
}
