/*
 * Builds an About window in code and shows it modally over the given owner. The window stacks the
 * product name, slogan, version line and author line read from AppInfo above one close button. The
 * returned task completes when that window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BoucleEnScene.Core;

namespace BoucleEnScene.App.Views;

public static class AboutDialog
{
    /// <summary>À propos : le nom du logiciel, sa version et son auteur.</summary>
    public static Task Show(Window owner)
    {
        // The window sizes itself to its text and cannot be resized, so the stack panel's margin
        // and spacing set its whole size.
        var dialog = new Window
        {
            Title = "À propos de " + AppInfo.Name,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1E2025"))
        };
        // The button is both default and cancel, so Enter and Escape each press it and close the
        // dialog.
        var close = new Button
        {
            Content = "Fermer",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The accent class lets styles select this button.
        close.Classes.Add("accent");
        close.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(28, 20),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = AppInfo.Name,
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse("#8AD4FF"))
                },
                new TextBlock { Text = AppInfo.Slogan, FontStyle = FontStyle.Italic },
                new TextBlock { Text = AppInfo.VersionLine },
                new TextBlock
                {
                    Text = AppInfo.AuthorLine,
                    Foreground = new SolidColorBrush(Color.Parse("#9AA0AA"))
                },
                close
            }
        };
        // Like the shortcuts, the owner stays blocked until the window closes.
        return dialog.ShowDialog(owner);
    }
}
