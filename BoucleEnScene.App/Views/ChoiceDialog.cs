/*
 * Shows a modal window with a message and a right-aligned row of buttons, one per choice, and
 * returns the index of the clicked button. An owner that is not yet visible is first awaited
 * through the private Opened helper. Each button's click handler records its index in the shared
 * result variable and closes the dialog, which ends the awaited ShowDialog.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BoucleEnScene.App.Views;

public static class ChoiceDialog
{
    public static async Task<int> Show(Window owner, string title, string message, IReadOnlyList<string> choices)
    {
        if (!owner.IsVisible) await Opened(owner);
        // Stays -1 when the window is closed without a button, such as from its title bar.
        var result = -1;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1E2025")),
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var index = 0; index < choices.Count; index++)
        {
            // A for-loop variable is shared by every iteration, so without this copy each click
            // would report choices.Count.
            var i = index;
            // Enter clicks the first choice and Escape clicks the last, so Escape returns the last
            // index rather than -1; a single choice is both.
            var button = new Button { Content = choices[index], IsDefault = index == 0, IsCancel = index == choices.Count - 1 };
            if (index == 0)
            {
                button.Classes.Add("accent");
                // Focus is requested only once the dialog has opened.
                dialog.Opened += (_, _) => button.Focus();
            }
            button.Click += (_, _) => { result = i; dialog.Close(); };
            buttons.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 18,
            MaxWidth = 480,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                buttons,
            },
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>The same dialog, with the choices written out in the call.</summary>
    public static Task<int> Show(Window owner, string title, string message, params string[] choices)
        => Show(owner, title, message, (IReadOnlyList<string>)choices);

    // Un Window.Show ne travaille qu'une fois montré : on attend `Opened`.
    private static Task Opened(Window window)
    {
        var opened = new TaskCompletionSource();
        window.Opened += OnOpened;
        return opened.Task;

        void OnOpened(object? sender, System.EventArgs e)
        {
            // The handler removes itself, so the task completes on the first opening only.
            window.Opened -= OnOpened;
            opened.TrySetResult();
        }
    }
}
