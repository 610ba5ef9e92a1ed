/*
 * Data shape for one named entitlement with an optional trial expiration date.
 */
using System;

namespace AlmeFen.Client.Model
{
    public class AccessEntitlementsDto
    {
        public DateTime? TrialExpiration { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
    }
}
