/*
 * Holds the macOS-specific shell helpers. They bind the application menu's About and Preferences
 * items to view-model commands, build a Dock menu with a Show item, and read the window chrome and
 * renderer modes from environment variables. They also provide edit commands that act on whichever
 * text control has focus in the main window. Both option parsers trim and lower-case the value and
 * fall back to a default when it is empty or unrecognized. The edit commands look the focused
 * control up again on every query and execution, so they hold no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using MultiGitGui.App.Services;
using Avalonia.Controls;
using Avalonia.Media;

namespace MultiGitGui.App;

internal static class MacNativeMenus
{
    /// <summary>
    /// Only the Command of each item is set, so the items keep the text they already have.
    /// </summary>
    public static void WireApplicationMenu(Avalonia.Application application, NativeMenuItem aboutItem, NativeMenuItem preferencesItem, ViewModels.MainWindowViewModel viewModel)
    {
        aboutItem.Command = viewModel.ShowAboutCommand;
        preferencesItem.Command = viewModel.OpenSettingsCommand;
    }

    public static void ConfigureDockMenu(Avalonia.Application application, Views.MainWindow mainWindow, MultiGitGui.Ui.Localization.ILocalizationService localization)
    {
        // Does nothing off macOS, so callers can invoke it on every platform.
        if (!OperatingSystem.IsMacOS()) return;
        var menu = new NativeMenu();
        var show = new NativeMenuItem(localization.Get("TrayShow"));
        // Choosing Show in the Dock menu restores the main window.
        show.Click += (_, _) => mainWindow.RestoreFromTray();
        menu.Items.Add(show);
        NativeDock.SetMenu(application, menu);
    }
}

internal static class MacOsChromeOptions
{
    public const string EnvironmentVariableName = "MULTIGITGUI_MACOS_CHROME";
    public static bool UseNativeTrafficLights { get; private set; }
    /// <summary>
    /// The static constructor runs Resolve, which overwrites this initial value before any member
    /// is read.
    /// </summary>
    public static string EffectiveChromeDescription { get; private set; } = DescribeDefault();

    static MacOsChromeOptions()
    {
        Resolve();
    }

    /// <summary>
    /// An explicit value replaces the environment variable, and null reads the variable instead.
    /// Off macOS the result is always false with "n/a", whatever the value. On macOS an
    /// unrecognized value gives native traffic lights; for example " Custom " trims and lower-cases
    /// to "custom", which sets native to false.
    /// </summary>
    internal static void Resolve(string? value = null)
    {
        if (!OperatingSystem.IsMacOS())
        {
            UseNativeTrafficLights = false;
            EffectiveChromeDescription = "n/a";
            return;
        }
        value ??= Environment.GetEnvironmentVariable(EnvironmentVariableName);
        if (!TryParseChromeMode(value, out var native))
        {
            UseNativeTrafficLights = true;
            EffectiveChromeDescription = DescribeDefault();
            return;
        }
        UseNativeTrafficLights = native;
        EffectiveChromeDescription = native ? "native" : "custom";
    }

    internal static bool TryParseChromeMode(string? value, out bool native)
    {
        // native is true even when false is returned, so a failed parse reads as native.
        native = true;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        switch (value.Trim().ToLowerInvariant())
        {
            case "native":
                native = true;
                return true;
            case "custom":
                native = false;
                return true;
            default:
                return false;
        }
    }

    private static string DescribeDefault() => "default (native)";
}

internal static class MacOsRendererOptions
{
    public const string EnvironmentVariableName = "MULTIGITGUI_MACOS_RENDERER";
    /// <summary>
    /// Lists the modes used in the default description; CreatePlatformOptions leaves RenderingMode
    /// unset when the variable is missing or unrecognized.
    /// </summary>
    public static readonly IReadOnlyList<AvaloniaNativeRenderingMode> DefaultRenderingMode =
    [
        AvaloniaNativeRenderingMode.Metal,
        AvaloniaNativeRenderingMode.Software
    ];

    /// <summary>
    /// Has no value until CreatePlatformOptions has run.
    /// </summary>
    public static string EffectiveRenderingModeDescription { get; private set; }

    public static AvaloniaNativePlatformOptions CreatePlatformOptions()
    {
        if (!TryParseRenderingMode(Environment.GetEnvironmentVariable(EnvironmentVariableName), out var modes))
        {
            EffectiveRenderingModeDescription = DescribeDefault();
            return new AvaloniaNativePlatformOptions
            {
                OverlayPopups = true
            };
        }

        EffectiveRenderingModeDescription = string.Join(",", modes.Select(static mode => mode.ToString()));
        return new AvaloniaNativePlatformOptions
        {
            OverlayPopups = true,
            RenderingMode = modes
        };
    }

    internal static bool TryParseRenderingMode(string? value, out AvaloniaNativeRenderingMode[] modes)
    {
        modes = Array.Empty<AvaloniaNativeRenderingMode>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // Each hardware choice lists Software after it; for example "OpenGL" gives OpenGl then
        // Software, described as "OpenGl,Software".
        modes = value.Trim().ToLowerInvariant() switch
        {
            "opengl" => [AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Software],
            "metal" => [AvaloniaNativeRenderingMode.Metal, AvaloniaNativeRenderingMode.Software],
            "software" => [AvaloniaNativeRenderingMode.Software],
            _ => Array.Empty<AvaloniaNativeRenderingMode>()
        };
        // An unknown value maps to the empty array, so it reports false.
        return modes.Length > 0;
    }

    private static string DescribeDefault() =>
        "default (" + string.Join(",", DefaultRenderingMode.Select(static mode => mode.ToString())) + ")";
}

/// <summary>
/// Application-wide OS edit commands for text controls while native menus are attached.
/// </summary>
internal static class MacStandardEditCommands
{
    public static System.Windows.Input.ICommand Cut { get; } = new EditCommand(CanCut, CutFocused);
    public static System.Windows.Input.ICommand Copy { get; } = new EditCommand(CanCopy, CopyFocused);
    public static System.Windows.Input.ICommand Paste { get; } = new EditCommand(CanPaste, PasteFocused);
    public static System.Windows.Input.ICommand SelectAll { get; } = new EditCommand(CanSelectAll, SelectAllFocused);

    private static bool CanCut()
    {
        return GetFocusedTextElement() is { CanCut: true };
    }

    private static bool CanCopy()
    {
        return GetFocusedTextElement() is { CanCopy: true };
    }

    private static bool CanPaste()
    {
        return GetFocusedTextElement() is { CanPaste: true };
    }

    private static bool CanSelectAll()
    {
        // Select all is offered for any focused TextBox or SelectableTextBlock, even when it is
        // empty.
        return GetFocusedTextElement() is not null;
    }

    private static void CutFocused()
    {
        GetFocusedTextElement()?.Cut();
    }

    private static void CopyFocused()
    {
        GetFocusedTextElement()?.Copy();
    }

    private static void PasteFocused()
    {
        GetFocusedTextElement()?.Paste();
    }

    private static void SelectAllFocused()
    {
        GetFocusedTextElement()?.SelectAll();
    }

    /// <summary>
    /// Focus is read from the desktop main window only. When focus is in another window, or there
    /// is no main window, the result is null and the commands neither run nor report that they can.
    /// </summary>
    private static ITextEditElement? GetFocusedTextElement()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
        {
            return null;
        }
        return window.FocusManager?.GetFocusedElement() switch
        {
            TextBox textBox => TextEditElement.ForTextBox(textBox),
            SelectableTextBlock selectable => TextEditElement.ForSelectableTextBlock(selectable),
            _ => null
        };
    }

    private interface ITextEditElement
    {
        bool CanCut { get; }
        bool CanCopy { get; }
        bool CanPaste { get; }
        void Cut();
        void Copy();
        void Paste();
        void SelectAll();
    }

    /// <summary>
    /// Wraps exactly one of the two controls. A SelectableTextBlock supports only copy and select
    /// all, so for it CanCut and CanPaste report false and Cut and Paste do nothing.
    /// </summary>
    private sealed class TextEditElement : ITextEditElement
    {
        private readonly TextBox? _textBox;
        private readonly SelectableTextBlock? _selectable;

        private TextEditElement(TextBox textBox)
        {
            _textBox = textBox;
        }

        private TextEditElement(SelectableTextBlock selectable)
        {
            _selectable = selectable;
        }

        public static ITextEditElement ForTextBox(TextBox textBox) => new TextEditElement(textBox);

        public static ITextEditElement ForSelectableTextBlock(SelectableTextBlock selectable)
            => new TextEditElement(selectable);

        public bool CanCut => _textBox?.CanCut == true;

        /// <summary>
        /// Either wrapped control can copy, so its own CanCopy decides.
        /// </summary>
        public bool CanCopy => _textBox?.CanCopy == true || _selectable?.CanCopy == true;

        public bool CanPaste => _textBox?.CanPaste == true;

        public void Cut()
        {
            _textBox?.Cut();
        }

        public void Copy()
        {
            if (_textBox is not null)
            {
                _textBox.Copy();
            }
            else
            {
                _selectable?.Copy();
            }
        }

        public void Paste()
        {
            _textBox?.Paste();
        }

        public void SelectAll()
        {
            if (_textBox is not null)
            {
                _textBox.SelectAll();
            }
            else if (_selectable is not null)
            {
                _selectable.SelectAll();
            }
        }
    }

    /// <summary>
    /// Subscriptions to CanExecuteChanged are accepted and dropped, so no change is ever raised; a
    /// menu learns the current state only when it calls CanExecute again.
    /// </summary>
    private sealed class EditCommand(Func<bool> canExecute, Action execute) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The parameter is ignored; the state always comes from the focused control at the moment
        /// of the call.
        /// </summary>
        public bool CanExecute(object? parameter) => canExecute();

        public void Execute(object? parameter) => execute();
    }
}
