namespace Sysatia.Desktop;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using Sysatia.Core;

internal static class ShareSearch
{
	/// <summary>The entries NameSearch examines for one page, as FileServer does for a remote page.</summary>
	const int ScanLimit = 256;

	/// <summary>
	/// Searches names: the shares of this PC when own is set, otherwise the shares that each
	/// target computer grants, asked page by page and computer by computer in turn. Every update
	/// carries all the rows found so far; the last one is Finished.
	/// </summary>
	internal static Task Run(DesktopRuntime runtime, bool own, string query, PeerResult[] targets, Action<SearchUpdate> report, CancellationToken cancellation)
		=> Run(runtime.Store.Read, runtime.ConnectForSearch, own, query, targets, report, cancellation);

	internal static async Task Run(Func<HostConfiguration> configuration, Func<KnownComputer, RemoteConnection> connect, bool own, string query, PeerResult[] targets, Action<SearchUpdate> report, CancellationToken cancellation)
	{
		var rows = new SearchResultSet();
		var incomplete = own ? await SearchOwn(configuration(), query, rows, report, cancellation) : await SearchRemote(connect, query, targets, rows, report, cancellation);
		cancellation.ThrowIfCancellationRequested();
		report(new SearchUpdate(rows.ToArray(), true, incomplete));
	}

	/// <summary>
	/// Walks each share of this PC with NameSearch, its root pinned like FileServer pins it. A
	/// share that cannot be read, or a full result set, makes the search incomplete.
	/// </summary>
	static async Task<bool> SearchOwn(HostConfiguration configuration, string query, SearchResultSet rows, Action<SearchUpdate> report, CancellationToken cancellation)
	{
		var incomplete = false;
		foreach (var share in configuration.Shares)
		{
			var root = Path.GetFullPath(share.Root).TrimEnd(Path.DirectorySeparatorChar);
			using var search = new NameSearch(root, query, ScanLimit, (handle, _) => handle.Dispose());
			for (var complete = false; !complete;)
			{
				SearchPage page;
				try
				{
					page = await Task.Run(() =>
					{
						using var lease = share.RootIdentity is null ? null : ShareRootIdentity.Lease(root, share.RootIdentity);
						return search.Next(lease?.Handle);
					}, cancellation);
				}
				catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or ArgumentException) { incomplete = true; break; }
				foreach (var hit in page.Hits)
				{
					if (!rows.Add(new SearchRow(hit.Name, hit.RelativePath, hit.Directory, share.Name, share.Id, configuration.Name, null, share, null))) return true;
				}
				incomplete |= page.Incomplete;
				complete = page.Complete;
				report(new SearchUpdate(rows.ToArray(), false, incomplete));
			}
		}
		return incomplete;
	}

	/// <summary>
	/// Asks every computer that answered for one page at a time, in turn, each share on a
	/// connection of its own. A share that fails withdraws its rows; a computer that did not answer,
	/// a share that failed or a full result set makes the search incomplete.
	/// </summary>
	static async Task<bool> SearchRemote(Func<KnownComputer, RemoteConnection> connect, string query, PeerResult[] targets, SearchResultSet rows, Action<SearchUpdate> report, CancellationToken cancellation)
	{
		var incomplete = targets.Any(target => target.Error is not null);
		var full = false;
		var works = targets.Where(target => target.Error is null).Select(target => new RemoteSearchWork(target)).Where(work => work.HasWork).ToArray();
		try
		{
			await SearchRoundRobin.Run(works, async work =>
			{
				var share = work.Peer.Shares[work.ShareIndex];
				SearchInvalidation? failed = null;
				try
				{
					var page = await Task.Run(() => NextPage(work, share, query, connect), cancellation);
					foreach (var hit in page.Hits.Select(ValidateRemoteHit).ToArray())
					{
						if (!rows.Add(new SearchRow(hit.Name, hit.RelativePath, hit.Directory, share.Name, share.Id, work.Peer.Computer.Name, work.Peer.Computer, null, share))) { full = true; break; }
					}
					incomplete |= page.Incomplete;
					if (page.Complete) work.NextShare();
				}
				catch (Exception exception) when (!cancellation.IsCancellationRequested && exception is IOException or SocketException or AuthenticationException or
					UnauthorizedAccessException or InvalidDataException or ObjectDisposedException or OperationCanceledException or ArgumentException)
				{
					incomplete = true;
					failed = work.FailShare(rows);
				}
				cancellation.ThrowIfCancellationRequested();
				report(new SearchUpdate(rows.ToArray(), false, incomplete || full, failed));
				return work.HasWork;
			}, () => full || cancellation.IsCancellationRequested);
		}
		finally
		{
			foreach (var work in works) work.Dispose();
		}
		return incomplete || full;
	}

	/// <summary>
	/// The next page of the work's current share: a new connection selects the share and starts the
	/// search, later pages follow its token.
	/// </summary>
	static SearchPage NextPage(RemoteSearchWork work, ShareDescription share, string query, Func<KnownComputer, RemoteConnection> connect)
	{
		if (!work.Selected)
		{
			work.Connection ??= connect(work.Peer.Computer);
			var selected = work.Connection.Call(new Request { Op = "select", ShareId = share.Id });
			if (selected.Error != 0) throw new IOException("Ce dossier n'est plus accessible. Code Windows : " + selected.Error);
			work.Selected = true;
		}
		var response = work.Connection!.Call(work.Cursor is { } cursor
			? new Request { Op = "search", SearchToken = cursor }
			: new Request { Op = "search", Query = query });
		if (response.Error != 0 || response.Search is not { } page) throw new IOException("Recherche refusée. Code Windows : " + response.Error);
		work.Cursor = page.Token;
		return page;
	}

	internal static SearchHit ValidateRemoteHit(SearchHit? hit)
	{
		// Paths must start with one backslash and have no empty segments or trailing separator.
		if (hit is null || string.IsNullOrEmpty(hit.Name) || string.IsNullOrEmpty(hit.RelativePath) || hit.RelativePath.Length < 2 || hit.RelativePath[0] != '\\' || hit.RelativePath.EndsWith('\\') || hit.RelativePath.Contains(@"\\", StringComparison.Ordinal)) { throw new ArgumentException("Résultat de recherche distant invalide."); }
		// Resolving under a fixed local root checks the path shape without touching the remote
		// computer.
		var resolved = NameSearch.Resolve(string.Join('\\', "C:", "Sysatia-search-validation"), hit.RelativePath);
		// The name must be exactly the last path segment, compared case-sensitively.
		if (!string.Equals(hit.Name, Path.GetFileName(resolved), StringComparison.Ordinal)) { throw new ArgumentException("Le nom du résultat ne correspond pas au chemin distant."); }
		return hit;
	}
}
