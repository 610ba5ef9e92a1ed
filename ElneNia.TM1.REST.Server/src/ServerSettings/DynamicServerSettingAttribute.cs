/*
 * Empty marker attribute, usable only on properties, with no data of its own.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [AttributeUsage( AttributeTargets.Property )]
    public class DynamicServerSettingAttribute : Attribute
    {

    }
}
