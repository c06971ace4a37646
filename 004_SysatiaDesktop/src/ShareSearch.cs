namespace Sysatia.Desktop;

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using Sysatia.Core;

internal static class ShareSearch
{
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
