/*
 * Converts between the persisted AuditJobExecutionCallerTypesEnum and
 * Telemetry.Types.AuditJobExecutionCallerTypeEnum, in both directions. Members are matched by name
 * only: None, User, Schedule and Api. Their underlying numbers are not used, so the two enums may
 * number their members differently. Any other value, such as an undefined integer cast to either
 * enum, throws ArgumentOutOfRangeException. Adding a member to one enum therefore needs a matching
 * member in the other and new cases in both switches.
 */
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public static class EnumUtils
    {
        /// <summary>
        /// Maps the stored caller type to the telemetry caller type. For example, Schedule maps to
        /// Telemetry Schedule.
        /// </summary>
        public static Telemetry.Types.AuditJobExecutionCallerTypeEnum ToAuditJobExecutionCallerTypeEnum(
            this AuditJobExecutionCallerTypesEnum enumToConvert)
        {
            switch (enumToConvert)
            {
                case AuditJobExecutionCallerTypesEnum.None:
                    return Telemetry.Types.AuditJobExecutionCallerTypeEnum.None;
                case AuditJobExecutionCallerTypesEnum.User:
                    return Telemetry.Types.AuditJobExecutionCallerTypeEnum.User;
                case AuditJobExecutionCallerTypesEnum.Schedule:
                    return Telemetry.Types.AuditJobExecutionCallerTypeEnum.Schedule;
                case AuditJobExecutionCallerTypesEnum.Api:
                    return Telemetry.Types.AuditJobExecutionCallerTypeEnum.Api;
                // Also reached by values that are not defined members, for example
                // (AuditJobExecutionCallerTypesEnum)99.
                default:
                    throw new ArgumentOutOfRangeException(nameof(enumToConvert), enumToConvert, null);
            }
        }


        /// <summary>
        /// The inverse mapping. Converting a value through both methods returns the same member for
        /// each of the four names.
        /// </summary>
        public static AuditJobExecutionCallerTypesEnum ToAuditJobExecutionCallerTypesEnum(
            this Telemetry.Types.AuditJobExecutionCallerTypeEnum enumToConvert)
        {
            switch (enumToConvert)
            {
                case Telemetry.Types.AuditJobExecutionCallerTypeEnum.None:
                    return AuditJobExecutionCallerTypesEnum.None;
                case Telemetry.Types.AuditJobExecutionCallerTypeEnum.User:
                    return AuditJobExecutionCallerTypesEnum.User;
                case Telemetry.Types.AuditJobExecutionCallerTypeEnum.Schedule:
                    return AuditJobExecutionCallerTypesEnum.Schedule;
                case Telemetry.Types.AuditJobExecutionCallerTypeEnum.Api:
                    return AuditJobExecutionCallerTypesEnum.Api;
                // Also reached by any telemetry member that has no case here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(enumToConvert), enumToConvert, null);
            }
        }
    }
}
