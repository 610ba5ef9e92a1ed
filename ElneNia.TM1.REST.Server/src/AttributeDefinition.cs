/*
 * Immutable pair of an attribute's name and AttributeType, set once by the constructor and exposed
 * read-only.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.RESTUtils.JSONToken;

namespace ElneNia.TM1.REST.Server;

public class AttributeDefinition : IAttributeDefinition
{
    public AttributeDefinition(string name, AttributeType type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }

    public AttributeType Type { get; }
    
}
