/*
 * Turns a failed peer action into a French message for the user. A missing Dokany library is
 * reported first; without a computer name the exception's own message is returned. Otherwise the
 * inner-exception chain is searched for an authentication failure, then a socket failure, before
 * falling back to a generic message.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Sysatia.Desktop;

internal static class PeerActionError
{
    internal static string Describe(Exception error, string? computer = null, string? item = null)
    {
        if (error is DllNotFoundException)
            return "Le composant Dokany est absent. L'installation du logiciel doit être réparée.";
        if (computer is null)
            return error.Message;
        string display = item is null ? $"les dossiers de « {computer} »" : $"« {item} » sur « {computer} »";
        // Checked before sockets, so an identity failure wins when both appear in the chain.
        if (Contains<AuthenticationException>(error))
            return $"L’identité de « {computer} » n’a pas pu être vérifiée. L’accès reste bloqué. Vérifiez l’association avec le propriétaire de ce PC.";
        if (Contains<SocketException>(error))
            return $"Impossible d’ouvrir {display} : la connexion au PC n’a pas pu être établie. Vérifiez que Frérèche est ouvert sur ce PC et que les ordinateurs sont sur le même réseau. Frérèche actualise automatiquement sa disponibilité.";
        return $"Impossible d’ouvrir {display}.\n\n{error.Message}";
    }
    private static bool Contains<T>(Exception error) where T : Exception
    {
        // Walks InnerException links, so a wrapped TLS or socket error still matches.
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current is T) return true;
        return false;
    }
}
