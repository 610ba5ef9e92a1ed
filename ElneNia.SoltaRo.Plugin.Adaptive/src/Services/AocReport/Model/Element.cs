/*
 * Builds report elements from XML nodes of three shapes (relative calendar, date part, plain typed
 * element), or directly from an id and entity type, and gives them value equality. A relative
 * calendar node gets its Id from the stratum map service using the report date, so it needs the
 * three-argument constructor. Equality and hashing leave out ParentDurationTypeId, IsRelative and
 * CalendarId, so elements that differ only in those fields compare equal and hash alike.
 */
using System;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

public class Element : IEquatable<Element>, IDateComponentElement
{
    public int Id { get; protected set; }

    public int EntityId { get; protected set; } = -1;

    public EntityType EntityType { get; protected set; }

    public string DimensionKey
    {
        // Uses the numeric enum value, so an entity type whose value is 3 with EntityId 12 gives
        // "3:12", and an element with no entity id gives "3:-1".
        get => $"{(int)EntityType}:{EntityId}";
    }
    public string DimensionKeyLogging
    {
        get => $"{EntityType.ToString()}:{EntityId}";
    }

    public int Offset { get; set; }

    public int DurationTypeId { get; protected set; }

    public bool IsBeginningBalance { get; protected set; }

    public bool IsUncategorized { get; protected set; }

    public int ParentDurationTypeId { get; set; }

    public bool IsRelative { get; set; }

    public int CalendarId { get; set; }

    public override string ToString()
    {
        return $"{DimensionKeyLogging}:{Id}";
    }

    /// <summary>
    /// Passes a null service, so a relativeCalendarElement node given here always throws.
    /// </summary>
    public Element(XmlNode node) : this(node, null, DateTime.MinValue)
    {
    }

    public Element(XmlNode node, IStratumMapService stratumMapService, DateTime reportDate)
    {
        if (node.Name == "relativeCalendarElement")
        {
            if (stratumMapService == null)
            {
                throw new Exception("RelativeCalendarElement encountered without a StratumMapService");
            }

            // Each Select falls back to the given default, here -1, when the path is missing.
            CalendarId = node.Select("calendarId/calendarId", -1);
            DurationTypeId = node.Select("@durationTypeId", -1);
            Offset = node.Select("@offset", -1);

            // The Id is not read from the node; it is the Id of the period the service returns for
            // the report date, duration type and offset.
            Id = stratumMapService.GetRelativePeriodWithOffset(reportDate, DurationTypeId, Offset).Id;

            EntityType = (EntityType)node.Select("type/@entityType", 0);
            EntityId = node.Select("type/@entityId", -1);
        }
        else if (node.Name == "datePartElement")
        {
            ParentDurationTypeId = node.Select("@parentDurationTypeId", -1);
            DurationTypeId = node.Select("@durationTypeId", -1);
            Offset = node.Select("@value", -1);
            IsRelative = node.Select("@isRelative", false);
            CalendarId = node.Select("calendarId/calendarId", -1);

            // Date part elements keep the default Id of 0 and EntityId of -1, and their Offset
            // holds the @value attribute.
            EntityType = EntityType.Component;
        }
        else
        {
            EntityType = (EntityType)node.Select("type/@entityType", 0);
            EntityId = node.Select("type/@entityId", -1);
            Id = node.Select("@id", -1);

            bool isUnc = node.Select("@isUncategorized", false);
            int rollupMode = node.Select("@rollupMode", 0);
            // A rollupMode of 1 marks the element uncategorized even when @isUncategorized is
            // absent or false.
            IsUncategorized = isUnc || rollupMode == 1;
            if (rollupMode == 2)
            {
                throw new Exception("Elimination type node not supported by SoltaRo");
            }

            if (EntityType == EntityType.Context)
            {
                IsBeginningBalance = node.Select("@isBeginningBalance", false);
                DurationTypeId = node.Select("@durationTypeId", -1);
            }
        }

        // Checked after every branch, though the date part branch always sets Component and so
        // never fails here.
        if (EntityType == EntityType.None)
        {
            throw new Exception("Unsupported Element Type " + node.Name);
        }
    }

    public Element() { }

    public Element(int id, EntityType type, int entityId = -1, bool isUncategorized = false)
    {
        Id = id;
        EntityType = type;
        IsUncategorized = isUncategorized;

        // For every other entity type EntityId stays -1 whatever value is passed.
        if (EntityType == EntityType.Dimension || EntityType == EntityType.AccountAttribute ||
            EntityType == EntityType.DimensionAttribute || EntityType == EntityType.LevelAttribute)
        {
            EntityId = entityId;
        }
    }

    public Element Clone()
    {
        // Copies all ten settable fields through the parameterless constructor, including the
        // three that equality ignores.
        return new Element
        {
            Id = Id,
            EntityType = EntityType,
            EntityId = EntityId,
            Offset = Offset,
            DurationTypeId = DurationTypeId,
            IsBeginningBalance = IsBeginningBalance,
            IsUncategorized = IsUncategorized,
            ParentDurationTypeId = ParentDurationTypeId,
            IsRelative = IsRelative,
            CalendarId = CalendarId
        };
    }

    public bool Equals(Element other)
    {
        if (other == null) { return false; }

        if (ReferenceEquals(this, other)) { return true; }

        // Compares the same seven fields that GetHashCode mixes, so equal elements always hash
        // alike.
        return Id == other.Id &&
            EntityType == other.EntityType &&
            EntityId == other.EntityId &&
            Offset == other.Offset &&
            DurationTypeId == other.DurationTypeId &&
            IsBeginningBalance == other.IsBeginningBalance &&
            IsUncategorized == other.IsUncategorized;
    }

    public override bool Equals(object obj)
    {
        if (obj == null) { return false; }
        if (ReferenceEquals(this, obj)) { return true; }
        // Requires the exact runtime type, so an instance of a subclass never equals a base
        // Element through this overload.
        if (obj.GetType() != GetType()) { return false; }
        else { return Equals((Element)obj); }
    }

    public int GetIdForRequest(AdaptiveMetadata metadata)
    {
        // Uncategorized elements take their request id from the metadata in its
        // parent-id-for-data-query mode, while all others use their own Id.
        return IsUncategorized ? metadata.GetUncategorizedElementId(EntityType, EntityId, Id, AdaptiveMetadata.UncategorizedIdTypeEnum.ParentIdUsedForDataQuery) : Id;
    }

    public override int GetHashCode()
    {
        // Lets the multiplications by 397 wrap on overflow instead of throwing.
        unchecked
        {
            int hashCode = Id;
            hashCode = (hashCode * 397) ^ (int)EntityType;
            hashCode = (hashCode * 397) ^ EntityId;
            hashCode = (hashCode * 397) ^ Offset;
            hashCode = (hashCode * 397) ^ DurationTypeId;
            hashCode = (hashCode * 397) ^ IsBeginningBalance.GetHashCode();
            hashCode = (hashCode * 397) ^ IsUncategorized.GetHashCode();
            return hashCode;
        }
    }
}
