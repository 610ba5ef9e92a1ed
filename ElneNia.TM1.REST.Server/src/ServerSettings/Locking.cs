/*
 * Holds three locking values typed dynamic, each null until set and never type-checked here.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    public class Locking
    {
        public dynamic SubsetElementLockBreathing { get; set; }
        public dynamic UseLocalCopiesForPublicDynamicSubsets { get; set; }
        public dynamic PullInvalidationSubsets { get; set; }
    }
}
