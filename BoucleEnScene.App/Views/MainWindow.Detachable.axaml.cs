/*
 * Groups, per panel, its content, home container, three buttons, a workspace-placement selector
 * and default size, plus settable index, window and full-screen return state. A static template
 * draws each colour choice as a swatch beside its name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    private sealed class Detachable
    {
        private readonly Func<Workspace, PanelPlace> _placeIn;

        public Detachable(
            Control content,
            Panel home,
            Button button,
            Button fullScreen,
            Button stage,
            Func<Workspace, PanelPlace> place,
            Size size)
        {
            Content = content;
            Home = home;
            Button = button;
            FullScreenButton = fullScreen;
            StageButton = stage;
            _placeIn = place;
            DefaultSize = size;
        }

        public Control Content { get; }

        public Panel Home { get; }

        public Button Button { get; }

        public Button FullScreenButton { get; }

        public Button StageButton { get; }

        /// <summary>
        /// Runs the stored selector on every call, so the result follows the workspace passed in
        /// rather than one fixed at construction.
        /// </summary>
        public PanelPlace PlaceIn(Workspace workspace) => _placeIn(workspace);

        public Size DefaultSize { get; }

        public int Index { get; set; }

        /// <summary>
        /// Null until assigned; unlike the members set in the constructor, this can change later.
        /// </summary>
        public Window? Window { get; set; }

        /// <summary>
        /// Only stores a window state to return to; nothing here applies it.
        /// </summary>
        public WindowState FullScreenReturn { get; set; }
    }

    /// <summary>
    /// Built once and shared. Its Brush and Name bindings are string paths resolved on each
    /// ColorChoice at runtime, so the compiler does not check them.
    /// </summary>
    private static readonly IDataTemplate ColorChoiceTemplate =
        new FuncDataTemplate<ColorChoice>((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d,
            Children =
            {
                new Border
                {
                    // A fixed 12 by 12 swatch, sized apart from the 11-point text beside it.
                    Width = 12d,
                    Height = 12d,
                    CornerRadius = new CornerRadius(2d),
                    [!Border.BackgroundProperty] = new Binding("Brush"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 11d,
                },
            },
        });
}
