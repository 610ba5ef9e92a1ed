/*
 * Lists the data types a value can have; None is the default zero value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum DataType
{
    None,
    Number,
    Entity,
    List,
    Date,
    Datetime,
    Text,
    Boolean,
    Dimension,
    Json
}
