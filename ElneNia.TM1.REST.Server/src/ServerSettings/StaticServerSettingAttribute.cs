/*
 * Property-only marker attribute carrying no data; SSLSettings tags all its properties with it.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [AttributeUsage(AttributeTargets.Property)]
    public class StaticServerSettingAttribute : Attribute
    {
        public StaticServerSettingAttribute()
        {
        }
    }
}
