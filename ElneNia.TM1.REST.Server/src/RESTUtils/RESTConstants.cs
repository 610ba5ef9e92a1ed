/*
 * Holds the server version thresholds that the request settings classes compare against when they
 * pick query templates. Each string is parsed once into System.Version, which compares its parts
 * one by one as integers. Leading zeros therefore drop out: "11.0.00100.927" becomes 11.0.100.927.
 * A malformed string would make the Version constructor throw during type initialization.
 */
using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    public static class RESTConstants
    {
        public const string ProductVersion_TM1_10_2_2_FP5_String = "10.2.20500.75";
        public const string ProductVersion_TM1_10_2_2_FP7_String = "10.2.20700.43";
        public const string ProductVersion_PA_2_0_0_String = "11.0.00000.918";
        public const string ProductVersion_PA_2_0_1_String = "11.0.00100.927";
        public const string ProductVersion_PA_2_0_2_String = "11.0.00200.998";
        public const string ProductVersion_PA_2_0_3_String = "11.1.00004.2";
        public const string ProductVersion_PA_2_0_4_String = "11.2.00000.27";
        public const string ProductVersion_PA_2_0_8_String = "11.6.00000.14";

        public static Version ProductVersion_TM1_10_2_2_FP5 = new Version(ProductVersion_TM1_10_2_2_FP5_String);
        public static Version ProductVersion_TM1_10_2_2_FP7 = new Version(ProductVersion_TM1_10_2_2_FP7_String);
        public static Version ProductVersion_PA_2_0_0 = new Version(ProductVersion_PA_2_0_0_String);
        public static Version ProductVersion_PA_2_0_1 = new Version(ProductVersion_PA_2_0_1_String);
        public static Version ProductVersion_PA_2_0_2 = new Version(ProductVersion_PA_2_0_2_String);
        public static Version ProductVersion_PA_2_0_3 = new Version(ProductVersion_PA_2_0_3_String);
        public static Version ProductVersion_PA_2_0_4 = new Version(ProductVersion_PA_2_0_4_String);
        public static Version ProductVersion_PA_2_0_8 = new Version(ProductVersion_PA_2_0_8_String);
    }
}
