/*
 * Represents one data point of a report as a set of coordinates plus a value, where each
 * coordinate pairs an entity type and id with an element. The Coordinates setter rebuilds Key from
 * the sorted coordinate keys, and ParseVectorKey reads a key string back into coordinates. With
 * the parameterless constructor, Key stays null until Coordinates is assigned.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AIVector
{
    public static AIVector ParseVectorKey(string key)
    {
        var coordinates = new List<Coordinate>();
        // Expects pipe-separated type:entity:element triples, where a trailing U marks an
        // uncategorized element. For example, "2:0:15|5:3:7U" gives elements 15 and 7, the second
        // one uncategorized. An empty key fails the length check below.
        var pairs = key.Split('|');
        foreach (var pair in pairs)
        {
            var c = pair.Split(':');
            if (pair.Contains("["))
            {
                throw new System.Exception("Rollup Not Supported");
            }
            if (c.Length != 3)
            {
                throw new System.Exception("Complex Type Not Supported");
            }
            var entityType = (EntityType)int.Parse(c[0]);
            var entityId = int.Parse(c[1]);
            var elementId = int.Parse(c[2].Replace("U", ""));
            var isUncategorized = c[2].Contains("U");
            var element = new AIElement(elementId, isUncategorized);
            coordinates.Add(new Coordinate(entityType, entityId, element));
        }
        return new AIVector(coordinates);
    }

    private IReadOnlyList<Coordinate> _coordinates = [];

    public bool IsBlank { get; set; } = true;

    public AIVector() { }

    public AIVector(List<Coordinate> coordinates)
    {
        // Copies the list so that later changes to the caller's list do not reach the vector or
        // its Key.
        Coordinates = coordinates.ToList();
    }

    public string Key { get; private set; }

    public IReadOnlyList<Coordinate> Coordinates
    {
        get
        {
            return _coordinates;
        }
        set
        {
            _coordinates = value;
            Key = string.Join("|", Coordinates.Select(x => x.Key).OrderBy(x => x));
        }
    }

    public decimal Value { get; set; }

    /// <summary>
    /// First throws when no coordinate matches, so null comes back only when the matching element
    /// is not an AIElement. The default of -1 matches only coordinates whose entity id is -1.
    /// </summary>
    public AIElement GetElement(EntityType type, int entityId = -1) => Coordinates.First(x => x.Type == type && x.EntityId == entityId).Element as AIElement;

    public void CheckValidTuple()
    {
        if (GetElement(EntityType.Account) == null) {
            throw new System.Exception("Missing Account Element");
        }
        if (GetElement(EntityType.Level) == null) {
            throw new System.Exception("Missing Level Element");
        }
        if (GetElement(EntityType.Version) == null) {
            throw new System.Exception("Missing Version Element");
        }
    }
}
