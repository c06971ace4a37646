using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Sysatia.Core;

namespace Sysatia.Desktop;

/// <summary>
/// Ligne d'un ordinateur dans le panneau des ordinateurs associés, complétée en arrière-plan par
/// l'énumération de ses dossiers : l'état qui y figure peut donc changer après coup, d'où l'évènement.
/// </summary>
internal sealed class ComputerRow : INotifyPropertyChanged
{
    /// <summary>État affiché avant la première réponse de l'ordinateur.</summary>
    public const string CheckingStatus = "Vérification en cours…";

    public ComputerRow(PeerResult result, string? displayName = null)
    {
        Result = result;
        DisplayName = displayName;
    }

    /// <summary>Le résultat de l'énumération de l'ordinateur, actualisé sur place à mesure des réponses.</summary>
    public PeerResult Result { get; private set; }

    /// <summary>
    /// Le nom d'affichage qui remplace celui de l'ordinateur ; <c>null</c> montre son nom.
    /// </summary>
    public string? DisplayName { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Rend les lignes des ordinateurs, triées par nom puis par empreinte.
    /// </summary>
    internal static ComputerRow[] Present(IEnumerable<PeerResult> results, ComputerLabels labels) =>
        results.Select(r => new ComputerRow(r, labels.For(r.Computer)))
               .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
               .ThenBy(r => r.Result.Computer.Fingerprint, StringComparer.OrdinalIgnoreCase)
               .ToArray();

    /// <summary>
    /// Amène la collection affichée au résultat courant sans la recréer.
    /// Une ligne déjà présente est actualisée sur place et, si ce qu'elle affiche change,
    /// le signale par <c>PropertyChanged</c>.
    /// </summary>
    internal static void RefreshRows(
        ObservableCollection<ComputerRow> target, IEnumerable<PeerResult> results, ComputerLabels labels)
    {
        // Rows are rebuilt from the new results only to compare against; existing rows are kept so
        // bindings and selection stay attached to the same objects.
        ComputerRow[] current = Present(results, labels);
        // Removal runs backwards so that RemoveAt does not shift indices still to be visited; rows
        // are matched by fingerprint, ignoring case.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!current.Any(r => StringComparer.OrdinalIgnoreCase.Equals(
                r.Result.Computer.Fingerprint, target[i].Result.Computer.Fingerprint)))
            {
                target.RemoveAt(i);
            }
        }
        // After removals, every index below i already holds current[0..i-1] in sorted order, so
        // inserting or moving to i keeps the collection aligned with the sorted array.
        for (int i = 0; i < current.Length; i++)
        {
            ComputerRow next = current[i];
            ComputerRow? existing = target.FirstOrDefault(r => StringComparer.OrdinalIgnoreCase.Equals(
                r.Result.Computer.Fingerprint, next.Result.Computer.Fingerprint));
            if (existing is null)
            {
                target.Insert(i, next);
                continue;
            }
            // IndexOf finds the row by reference, so it is the same instance that FirstOrDefault
            // matched.
            int from = target.IndexOf(existing);
            if (from != i)
            {
                target.Move(from, i);
            }
            // The comparison must happen before Result and DisplayName are overwritten, since
            // Name, Status and Count are computed from them.
            bool fieldsChanged = existing.Name != next.Name
                                 || existing.Status != next.Status
                                 || existing.Count != next.Count
                                 || existing.Result.Computer != next.Result.Computer;
            existing.Result = next.Result;
            existing.DisplayName = next.DisplayName;
            if (fieldsChanged)
            {
                // A null property name tells WPF that every property changed, which refreshes
                // StatusBrush, CountText and StatusKind as well.
                existing.PropertyChanged?.Invoke(existing, new PropertyChangedEventArgs(null));
            }
        }
    }

    public string Name => DisplayName ?? Result.Computer.Name;
    public string Status => Result.Error ?? "Disponible";
    public System.Windows.Media.Brush StatusBrush =>
        Result.Error is null ? System.Windows.Media.Brushes.SeaGreen :
        Result.Error is CheckingStatus || Result.Error.StartsWith("Injoignable", System.StringComparison.Ordinal)
            ? System.Windows.Media.Brushes.Gray
            : System.Windows.Media.Brushes.Firebrick;

    /// <summary>Le nombre de dossiers accessibles, ou « Non vérifié » en cas d'erreur.</summary>
    public string Count => Result.Error is null ? Result.Shares.Length.ToString() : "Non vérifié";

    public bool IsAvailable => Result.Error is null;

    /// <summary>Le nombre de dossiers accessibles en toutes lettres.</summary>
    public string CountText => Result.Error is not null ? ""
        : $"{Result.Shares.Length} dossier{(Result.Shares.Length != 1 ? "s" : "")} accessible{(Result.Shares.Length != 1 ? "s" : "")}";

    /// <summary>Le genre d'état de l'ordinateur : disponible, hors ligne ou en erreur.</summary>
    public string StatusKind => Result.Error is null ? "Available"
        : Result.Error is CheckingStatus || Result.Error.StartsWith("Injoignable", System.StringComparison.Ordinal) ? "Offline"
        : "Error";
}
