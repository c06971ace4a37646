/*
 * One progress snapshot: all rows so far, completion flags and an optional withdrawn share.
 */
namespace Sysatia.Desktop;


internal sealed record SearchUpdate(SearchRow[] Rows, bool Finished, bool Incomplete, SearchInvalidation? Invalidation = null);
