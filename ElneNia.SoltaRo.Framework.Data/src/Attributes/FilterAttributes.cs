using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Attributes
{
    /// <summary>
    /// Marks a journal entry filter option with the type of value it compares.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FilterBaseTypeAttribute : Attribute
    {
        public FilterBaseTypeAttribute(Type baseType)
        {
            BaseType = baseType;
        }

        public Type BaseType { get; }
    }

    /// <summary>
    /// Marks a journal entry filter option with its negated (or opposite) option.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PairedOptionAttribute : Attribute
    {
        public PairedOptionAttribute(object pairedOption)
        {
            PairedOption = pairedOption;
        }

        public object PairedOption { get; }
    }

    /// <summary>
    /// Marks a journal entry filter type with the journal dimension it filters on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FilterDimensionAttribute : Attribute
    {
        public FilterDimensionAttribute(string dimensionName)
        {
            DimensionName = dimensionName;
        }

        public string DimensionName { get; }
    }
}
