/*
 * Builds, entirely in code, a window that lists licence documents in a combo box and shows the
 * selected one read-only in a text box. Candidates are the .txt and .md files in the licenses
 * folder beside the executable, plus one installer licence file taken from the directory returned
 * by NoticeDirectory.Resolve. They are keyed by file name and shown sorted by display title.
 * Choosing an item reads the whole file into the text box. A second button opens Explorer with the
 * corresponding-sources archive selected. Read and launch failures are written into the window as
 * text instead of escaping the constructor or the handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Sysatia.Installation;

namespace Sysatia.Desktop;

internal sealed class NoticesWindow : Window
{
    internal NoticesWindow()
    {
        Title = "Licences et composants · Frérèche";
        Width = 820;
        Height = 670;
        MinWidth = 550;
        MinHeight = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Five rows, top to bottom: introduction, document chooser, document text (the only star
        // row, so it absorbs resizing), status line and action buttons.
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        root.Children.Add(new TextBlock
        {
            Text = "Frérèche utilise des composants tiers qui conservent leurs licences. Dokany et son utilisation sont couverts par la LGPL ; les textes LGPL et GPL sont disponibles ci-dessous.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var choices = new ComboBox { Margin = new Thickness(0, 0, 0, 12), MinWidth = 250 };
        AutomationProperties.SetName(choices, "Document de licence");
        Grid.SetRow(choices, 1);
        root.Children.Add(choices);

        var document = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Padding = new Thickness(14)
        };
        AutomationProperties.SetName(document, "Texte de la licence, lecture seule");
        Grid.SetRow(document, 2);
        root.Children.Add(document);

        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 8)
        };
        Grid.SetRow(status, 3);
        root.Children.Add(status);

        // Maps file name to full path with ordinal keys, so names differing only in case are
        // separate entries. Add throws on a repeated key; here that would be the installer licence
        // name also present in the licenses folder, and the outer catch would then show the
        // unavailable message.
        var documents = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // The same resolved directory supplies both the installer licence and the sources archive
        // used further down.
        var noticeRoot = NoticeDirectory.Resolve(
            AppContext.BaseDirectory,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
        try
        {
            // If the licenses folder does not exist, EnumerateFiles throws and the outer catch
            // shows the unavailable message, not the empty-list message. The extension test is
            // case-sensitive, so ".TXT" files are skipped. This ordering only fixes insertion
            // order, because the list is re-sorted by title below.
            foreach (var path in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "licenses"))
                .Where(p => Path.GetExtension(p) is ".txt" or ".md")
                .OrderBy(Path.GetFileName, System.StringComparer.Ordinal))
            {
                documents.Add(Path.GetFileName(path), path);
            }

            var nsis = Path.Combine(noticeRoot, "NSIS-COPYING.txt");
            if (File.Exists(nsis))
            {
                documents.Add("NSIS-COPYING.txt", nsis);
            }

            // Display order follows the titles from NoticeNames.ForFile, compared
            // case-insensitively in the current culture, so it can differ from file-name order.
            var choiceItems = documents
                .Select(pair => new DocumentChoice(NoticeNames.ForFile(pair.Key), pair.Value))
                .OrderBy(item => item.Title, System.StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            choices.DisplayMemberPath = "Title";
            choices.ItemsSource = choiceItems;
            // The handler is attached before the initial selection is set, so that assignment
            // already triggers the first load.
            choices.SelectionChanged += (_, _) =>
            {
                if (choices.SelectedItem is not DocumentChoice choice)
                {
                    return;
                }

                try
                {
                    document.Text = File.ReadAllText(choice.Path);
                    // Without this, a newly loaded document would keep the scroll offset of the
                    // previous one.
                    document.ScrollToHome();
                }
                catch (Exception exception)
                {
                    document.Text = "Ce document n'a pas pu être lu : " + exception.Message;
                }
            };

            // Prefers one LGPL text by its exact, case-sensitive file name and otherwise takes the
            // first title. With no documents both lookups give null, nothing is selected and no
            // file is read.
            choices.SelectedItem = choiceItems.FirstOrDefault(item =>
                Path.GetFileName(item.Path) == "Dokany-LGPL-3.0.txt") ?? choiceItems.FirstOrDefault();

            if (documents.Count == 0)
            {
                document.Text = "Les notices ne sont pas présentes dans cette copie de Frérèche.";
            }
        }
        catch (Exception exception)
        {
            document.Text = "Les notices sont indisponibles : " + exception.Message;
        }

        // The button is enabled from a single existence check made when the window is built. The
        // click handler checks again because the archive can disappear while the window stays
        // open.
        var sources = Path.Combine(noticeRoot, "Dokany-2.3.1.1000-corresponding-sources.zip");
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var open = new Button
        {
            Content = "Retrouver les sources de Dokany",
            IsEnabled = File.Exists(sources),
            Margin = new Thickness(0, 0, 10, 0)
        };
        status.Text = open.IsEnabled
            ? "Les sources de Dokany sont fournies avec cette installation. Le bouton les sélectionne dans l'Explorateur."
            : "Les sources de Dokany sont fournies avec l'installateur complet ; elles ne sont pas présentes dans cette copie.";
        open.Click += (_, _) =>
        {
            try
            {
                if (!File.Exists(sources))
                {
                    throw new FileNotFoundException("L'archive des sources est introuvable.");
                }

                // Starts explorer.exe from the Windows directory with "/select," so the archive is
                // highlighted in its folder; the path is quoted so that spaces in it survive
                // argument parsing.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe"),
                    "/select,\"" + sources + "\"")
                {
                    UseShellExecute = false
                });
            }
            catch (Exception exception)
            {
                status.Text = "Les sources n'ont pas pu être affichées : " + exception.Message;
            }
        };

        var close = new Button
        {
            Content = "Fermer",
            IsCancel = true,
            MinWidth = 80
        };
        close.Click += (_, _) => Close();

        actions.Children.Add(open);
        actions.Children.Add(close);
        Grid.SetRow(actions, 4);
        root.Children.Add(actions);

        Content = root;
        WindowLayout.Attach(this);
    }

    /// <summary>
    /// Title is the property the combo box displays through DisplayMemberPath; Path is the file
    /// that the selection handler reads.
    /// </summary>
    private sealed record DocumentChoice(string Title, string Path);
}
