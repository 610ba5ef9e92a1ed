/*
 * Describes a job request that arrives through the API: a name, a notification, a
 * hold-for-delivery flag and a list of parameters. Each parameter checks whether it carries the
 * fields that its type needs.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.API
{
    public class ApiJobSpecification
    {
        public string Name { get; set; }
        public string Notification { get; set; }
        public bool HoldForDelivery { get; set; }
        public List<ApiParameter> Parameters { get; set; }

        public ApiJobSpecification() { }
    }

    public class ApiParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Alias { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to a semicolon, so a List parameter passes IsValid unless its delimiter is set
        /// to empty.
        /// </summary>
        public string Delimiter { get; set; } = ";";
        public ApiParameterTypeEnum Type { get; set; }

        public string Server { get; set; }
        public string Dimension { get; set; }
        public string RepeatParameter { get; set; }
        public string Connection { get; set; }

        public ApiAdaptiveBurstTypeEnum BurstType { get; set; }
        public ApiAdaptiveDisplayTypeEnum DisplayType { get; set; }
        /// <summary>
        /// Every type needs Name and Value and must not be Invalid. Each type then needs its own
        /// extra fields: Subset needs Server and Dimension, and MdxRepeater needs those plus
        /// RepeatParameter. An Adaptive parameter is valid only with the List or Attribute burst
        /// type. Any type or burst type not named here falls through to false.
        /// </summary>
        public bool IsValid()
        {
            if (Type == ApiParameterTypeEnum.Invalid || string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Value)) return false;
            if (Type == ApiParameterTypeEnum.List) return !string.IsNullOrEmpty(Delimiter);
            if (Type == ApiParameterTypeEnum.Subset) return !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Dimension);
            if (Type == ApiParameterTypeEnum.Mdx) return !string.IsNullOrEmpty(Server);
            if (Type == ApiParameterTypeEnum.MdxRepeater) return !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Dimension) && !string.IsNullOrEmpty(RepeatParameter);
            if (Type == ApiParameterTypeEnum.Sql) return !string.IsNullOrEmpty(Connection);
            if (Type == ApiParameterTypeEnum.Adaptive)
            {
                if (BurstType == ApiAdaptiveBurstTypeEnum.List) return !string.IsNullOrEmpty(Delimiter) && !string.IsNullOrEmpty(Dimension);
                if (BurstType == ApiAdaptiveBurstTypeEnum.Attribute) return !string.IsNullOrEmpty(Dimension);
            }
            return false;
        }
    }
}
