/*
 * Enums for a requested inclusion action and for an item's resulting inclusion status.
 */
namespace SOLROTIA.IncludeExclude
{
    public enum InclusionAction
    {
        Include,
        Exclude
    }

    public enum InclusionStatus
    {
        Included,
        Excluded,
        Ineligible,
        Indeterminate
    }
}
