/*
 * Builds a modal form with one row per field: a ComboBox when the field has choices, a TextBox
 * otherwise, and an optional hint row beneath it. Each control adds a getter to a list in field
 * order, so clicking OK returns an array whose entries line up with the fields. Cancel, Escape or
 * closing the window returns null. Choice items are drawn by ChoiceTemplate as a colour swatch
 * followed by the name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

public static class FormDialog
{
    public static async Task<string[]?> Show(Window owner, string title, IReadOnlyList<FormField> fields)
    {
        string[]? result = null;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1E2025")),
        };

        // Labels take their natural width in column 0, and the controls and hints share the fixed
        // 260-pixel column 1.
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,260"), ColumnSpacing = 12, RowSpacing = 4 };
        // Text boxes are kept apart only so that the first one can be focused when the dialog
        // opens.
        var boxes = new List<TextBox>();
        var values = new List<System.Func<string>>();
        foreach (var field in fields)
        {
            // The row is taken from the current row count because hint rows add rows of their own;
            // if field 0 has a hint it uses rows 0 and 1, and field 1 lands on row 2.
            var row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = field.Label, VerticalAlignment = VerticalAlignment.Center };
            Control control;
            if (field.Choices is { } choices)
            {
                var list = new ComboBox
                {
                    ItemsSource = choices,
                    SelectedItem = choices.FirstOrDefault(c => c.Name == field.Value),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ItemTemplate = ChoiceTemplate,
                };
                // With no selection, the getter returns the field's original Value, so an
                // unmatched value comes back unchanged.
                values.Add(() => (list.SelectedItem as FormChoice)?.Name ?? field.Value);
                control = list;
            }
            else
            {
                var box = new TextBox { Text = field.Value, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
                boxes.Add(box);
                // A null Text is returned as an empty string, so the result never holds null
                // entries.
                values.Add(() => box.Text ?? "");
                control = box;
            }
            Grid.SetRow(label, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            form.Children.Add(label);
            form.Children.Add(control);

            // L'explication du champ, sous le champ.
            if (field.Hint is { } hintText)
            {
                form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var hint = new TextBlock
                {
                    Text = hintText,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.Parse("#8A909C")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 0, 0, 6),
                };
                Grid.SetRow(hint, row + 1);
                Grid.SetColumn(hint, 1);
                form.Children.Add(hint);
            }
        }

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("accent");
        ok.Click += (_, _) =>
        {
            // The getters run only at click time, so they read what the user has just entered and
            // chosen, in field order.
            result = values.Select(value => value()).ToArray();
            dialog.Close();
        };

        var cancel = new Button { Content = "Annuler", IsCancel = true, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The result stays null here, which callers can tell apart from an empty form.
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                form,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok },
                },
            },
        };
        // Focuses the first text box; a form made only of choice lists has none to focus.
        dialog.Opened += (_, _) => { if (boxes.FirstOrDefault() is { } first) { first.Focus(); first.SelectAll(); } };

        await dialog.ShowDialog(owner);
        return result;
    }

    // Dans une liste déroulante, le choix montre sa pastille de couleur puis son nom.
    private static readonly FuncDataTemplate<FormChoice> ChoiceTemplate = new((choice, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new Border { Width = 12, Height = 12, CornerRadius = new Avalonia.CornerRadius(2), Background = choice!.Swatch },
            new TextBlock { Text = choice.Name },
        },
    });
}
