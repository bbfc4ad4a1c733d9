using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

public class SettingsWindow : Window
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.Button CancelButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.Button OkButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.Button OpenControllersButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.Button RestorePresetButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    internal Avalonia.Controls.Button BrowseButton;

    public SettingsWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this);
            if (screen != null)
                MaxHeight = Math.Min(MaxHeight, screen.WorkingArea.Height / screen.Scaling - 60d);
        };

        CancelButton.Click += (_, _) => Close();
        OkButton.Click += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.Apply();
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
            if (choice == 0)
                vm.RestorePreset();
        };
        BrowseButton.Click += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                await vm.BrowseSoundFont();
        };
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        CancelButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("CancelButton");
        OkButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("OkButton");
        OpenControllersButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("OpenControllersButton");
        RestorePresetButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("RestorePresetButton");
        BrowseButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("BrowseButton");
    }
}
