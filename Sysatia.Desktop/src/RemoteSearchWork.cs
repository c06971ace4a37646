/*
 * Holds one peer's place in a remote search: which share it is on, the page cursor, whether that
 * share is selected, and the open connection.
 */
namespace Sysatia.Desktop;

using System;
using Sysatia.Core;

internal sealed class RemoteSearchWork(PeerResult peer) : IDisposable
{
	internal PeerResult Peer => peer;
	internal int ShareIndex { get; private set; }
	internal Guid? Cursor { get; set; }
	internal bool Selected { get; set; }
	internal RemoteConnection? Connection { get; set; }
	internal bool HasWork => ShareIndex < peer.Shares.Length;

	/// <summary>
	/// Drops the connection and clears cursor and selection, so the next page reconnects and
	/// selects the new share first.
	/// </summary>
	internal void NextShare() { Disconnect(); ShareIndex++; Cursor = null; Selected = false; }

	internal SearchInvalidation FailShare(SearchResultSet rows)
	{
		var share = peer.Shares[ShareIndex];
		rows.RemoveAll(row => row.Computer?.Fingerprint == peer.Computer.Fingerprint && row.ShareId == share.Id);
		NextShare();
		return new SearchInvalidation(peer.Computer.Fingerprint, share.Id);
	}

	internal void Disconnect() { Connection?.Dispose(); Connection = null; }
	public void Dispose() => Disconnect();
}
