/*
 * Thrown when a type argument expected to be an enum is not one. The message names the type.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Exceptions
{
    [Serializable]
    public class NotAnEnumException : Exception
    {
        public NotAnEnumException(Type invalidEnumType) : base($"Not a valid enum: {invalidEnumType}.") { }
    }
}
