/*
 * Collects search rows without duplicates, keyed by fingerprint, share id and relative path, and
 * caps the set at 1000 rows.
 */
namespace Sysatia.Desktop;

using System;
using System.Collections.Generic;

internal sealed class SearchResultSet
{
	private readonly List<SearchRow> rows = [];
	private readonly HashSet<(string? Fingerprint, Guid ShareId, string Path)> keys = new();

	private static (string? Fingerprint, Guid ShareId, string Path) Key(SearchRow row)
		=> (row.Computer?.Fingerprint, row.ShareId, row.RelativePath);

	internal int Count => rows.Count;

	internal SearchRow[] ToArray() => rows.ToArray();

	internal bool Add(SearchRow row)
	{
		var key = Key(row);
		// A duplicate counts as success; false only means a new row hit the cap.
		if (keys.Contains(key)) { return true; }
		if (rows.Count >= 1000) { return false; }
		keys.Add(key);
		rows.Add(row);
		return true;
	}

	internal int RemoveAll(Predicate<SearchRow> match)
	{
		var removed = rows.RemoveAll(match);
		// Rebuilds the keys from the remaining rows so removed ones can be added again.
		if (removed != 0) { keys.Clear(); foreach (var row in rows) { keys.Add(Key(row)); } }
		return removed;
	}
}
