/*
 * Empty marker attribute for properties; it is applied to DataBaseDirectory and the HTTP Port.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [AttributeUsage( AttributeTargets.Property )]
    public class RequiredServerSettingAttribute : Attribute
    {

    }
}
