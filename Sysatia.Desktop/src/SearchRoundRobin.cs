/*
 * Visits items in turn, requeuing each whose visit returns true, until none remain or stop reports
 * true.
 */
namespace Sysatia.Desktop;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal static class SearchRoundRobin
{
	internal static async Task Run<T>(IEnumerable<T> items, Func<T, Task<bool>> visit, Func<bool> stop)
	{
		var pending = new Queue<T>(items);
		while (pending.Count != 0 && !stop())
		{
			var item = pending.Dequeue();
			if (await visit(item)) { pending.Enqueue(item); }
		}
	}
}
