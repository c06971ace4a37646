using System.Windows.Controls;

namespace Sysatia.Desktop;

/// <summary>Une carte du panneau dont la bordure passe du filet des cartes du menu à la couleur d'accent tant que son menu reste ouvert.</summary>
internal sealed class MenuCardHighlight
{
    private ListViewItem? current;

    /// <summary>Rend à la carte précédente son filet et donne la bordure d'accent à <paramref name="card"/>.</summary>
    internal void Open(ListViewItem? card)
    {
        // The previous card is released first, so at most one card carries the accent at any time.
        Close();
        this.current = card;
        if (this.current is not null)
        {
            // A resource reference follows the "Accent" resource if it changes, for example when
            // the theme switches.
            this.current.SetResourceReference(
                Control.BorderBrushProperty, "Accent");
        }
    }

    /// <summary>Rend à la carte le filet qu'elle tenait du style <c>MenuCardItem</c>, une fois son menu refermé.</summary>
    internal void Close()
    {
        if (this.current is not null)
        {
            // ClearValue removes the local value so that the style's border shows again; setting a
            // brush here would hide the style for good.
            this.current.ClearValue(Control.BorderBrushProperty);
        }
        this.current = null;
    }
}
