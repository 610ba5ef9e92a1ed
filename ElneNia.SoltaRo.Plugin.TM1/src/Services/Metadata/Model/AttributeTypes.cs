/*
 * Classifies a dimension element attribute as alias, string or numeric.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;

public enum AttributeTypes
{
    Alias,
    String,
    Numeric,
}
