/*
 * Wires the settings window's buttons to the SettingsViewModel found in DataContext and limits the
 * window height to the screen once it opens. OK applies the settings and then closes; Cancel
 * closes without applying.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this);
            // WorkingArea is in physical pixels, so dividing by Scaling gives window units: 1080
            // at 1.5 gives 720, minus 60 leaves 660.
            if (screen != null)
                MaxHeight = Math.Min(MaxHeight, screen.WorkingArea.Height / screen.Scaling - 60d);
        };

        CancelButton.Click += (_, _) => Close();
        OkButton.Click += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.Apply();
            // Runs after Apply finishes, and also when DataContext is not a SettingsViewModel.
            Close();
        };
        OpenControllersButton.Click += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.OpenControllersFolder();
        };
        RestorePresetButton.Click += async (_, _) =>
        {
            if (DataContext is not SettingsViewModel vm)
                return;
            var choice = await ChoiceDialog.Show(this, "Revenir au preset", vm.RestorePresetQuestion,
                new List<string> { "Revenir au preset", "Annuler" });
            // Index 0 is the first option, "Revenir au preset"; any other result leaves the
            // settings unchanged.
            if (choice == 0)
                vm.RestorePreset();
        };
        BrowseButton.Click += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.BrowseSoundFont();
        };
    }
}
