/*
 * Configuration enumerations; the three plain ones number their members from 0 in declaration
 * order, so inserting a member renumbers those after it, and SoltaRoRole is a bit-flag set
 * combined with bitwise OR.
 */
using System;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    public enum SettingType
    {
        Boolean
        ,Double
        ,Integer
        ,String
    }

    public enum AttributeType
    {
        Alias,
        Numeric,
        String
    }

    public enum DimensionJournalEntryType
    {
        Session
        ,Header
        ,Line
    }

    [Flags]
    public enum SoltaRoRole
    {
        None = 0,
        Save = 1 << 0,
        Approve = 1 << 1,
        ApproveOwn = 1 << 2,
        Delete = 1 << 3,
        Post = 1 << 4,
        PostOwn = 1 << 5,
        Unpost = 1 << 6,
        UnpostOwn = 1 << 7,

        /// <summary>
        /// (1 &lt;&lt; 8) - 1 = 255 sets bits 0 to 7, covering the eight roles; a new role at 1
        /// &lt;&lt; 8 would fall outside All.
        /// </summary>
        All = (1 << 8) - 1
        
    }
}
