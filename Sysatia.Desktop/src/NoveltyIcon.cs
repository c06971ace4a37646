/*
 * Draws a 28×26 folder or file glyph with an optional "N" badge for new content, and exposes it to
 * UI Automation as an image. Both properties trigger a re-render, and a change to HasNew also sets
 * or clears the element's automation name.
 */
using System.Windows;
using System.Windows.Media;

namespace Sysatia.Desktop;

public sealed class NoveltyIcon : FrameworkElement
{
  public static readonly DependencyProperty HasNewProperty =
    DependencyProperty.Register(
      nameof(HasNew),
      typeof(bool),
      typeof(NoveltyIcon),
      new FrameworkPropertyMetadata(
        false,
        FrameworkPropertyMetadataOptions.AffectsRender,
        Changed));

  public static readonly DependencyProperty IsDirectoryProperty =
    DependencyProperty.Register(
      nameof(IsDirectory),
      typeof(bool),
      typeof(NoveltyIcon),
      new FrameworkPropertyMetadata(
        true,
        FrameworkPropertyMetadataOptions.AffectsRender));

  public bool HasNew
  {
    get => (bool)GetValue(HasNewProperty);
    set => SetValue(HasNewProperty, value);
  }

  public bool IsDirectory
  {
    get => (bool)GetValue(IsDirectoryProperty);
    set => SetValue(IsDirectoryProperty, value);
  }

  /// <summary>
  /// Sets the attached name to "Nouveautés" when the badge turns on, and to an empty string when it
  /// turns off.
  /// </summary>
  private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args) =>
    System.Windows.Automation.AutomationProperties.SetName(
      target, (bool)args.NewValue ? "Nouveautés" : "");

  public NoveltyIcon()
  {
    // The drawing coordinates below reach x=27 and y=25, so this fixed size holds the whole glyph.
    Width = 28;
    Height = 26;
    SnapsToDevicePixels = true;
  }

  protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
  {
    return new NoveltyPeer(this);
  }

  private sealed class NoveltyPeer(NoveltyIcon owner) :
    System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
  {
    protected override string GetClassNameCore() => "NoveltyIcon";

    protected override System.Windows.Automation.Peers.AutomationControlType
      GetAutomationControlTypeCore()
    {
      return System.Windows.Automation.Peers.AutomationControlType.Image;
    }

    protected override string GetNameCore()
    {
      // The badge takes precedence; otherwise the name reports the kind of item.
      return owner.HasNew ? "Nouveautés" :
        (owner.IsDirectory ? "Dossier" : "Fichier");
    }
  }

  protected override void OnRender(DrawingContext dc)
  {
    base.OnRender(dc);
    if (IsDirectory)
    {
      // The folder is a darker tab whose lower part is covered by the lighter body drawn next from
      // y=7.
      dc.DrawRoundedRectangle(
        new SolidColorBrush(Color.FromRgb(0xe0, 0x9b, 0x16)),
        null, new Rect(2, 3, 10, 7), 2, 2);
      dc.DrawRoundedRectangle(
        new SolidColorBrush(Color.FromRgb(0xff, 0xbf, 0x37)),
        null, new Rect(2, 7, 22, 16), 2, 2);
    }
    else
    {
      dc.DrawRoundedRectangle(
        Brushes.WhiteSmoke, new Pen(Brushes.SlateGray, 1),
        new Rect(5, 2, 17, 21), 1, 1);
    }

    // The badge is drawn last, so it overlaps the lower right of the folder or file.
    if (!HasNew) return;
    dc.DrawRoundedRectangle(
      new SolidColorBrush(Color.FromRgb(0x14, 0x31, 0x31)),
      new Pen(Brushes.WhiteSmoke, 1), new Rect(14, 13, 13, 12), 3, 3);
    // A small triangle marks the badge's top right corner.
    dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xff, 0xbf, 0x37)), null,
      Geometry.Parse("M23,13 L27,17 L23,17 Z"));
    var pen = new Pen(Brushes.White, 1.6)
    {
      StartLineCap = PenLineCap.Square,
      EndLineCap = PenLineCap.Square
    };
    // Three strokes draw an N: the left upright, the diagonal down to the right, then the right
    // upright.
    dc.DrawLine(pen, new Point(17, 22), new Point(17, 16));
    dc.DrawLine(pen, new Point(17, 16), new Point(23, 22));
    dc.DrawLine(pen, new Point(23, 22), new Point(23, 16));
  }
}
