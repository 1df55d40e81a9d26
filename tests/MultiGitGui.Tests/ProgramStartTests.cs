using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;

namespace MultiGitGui.Tests;

/// <summary>The program's start path (App.StartAsync) in the headless session, on a fresh data folder.</summary>
public sealed class ProgramStartTests : IDisposable
{
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void The_main_window_opens_with_its_view_model_and_every_tab_view_loads() => HeadlessUi.Run(async () =>
    {
        var window = await StartAsync();
        var model = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Single(window.GetVisualDescendants().OfType<SidebarView>());
        model.Toasts.Show("toast");
        Pump(window);
        Assert.Contains(window.ToastItems.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "toast");

        var tabs = window.FindControl<TabControl>("MainTabs")!;
        for (var index = 0; index < tabs.ItemCount; index++)
        {
            model.SelectedTabIndex = index;
            Pump(window);
            var view = Assert.IsAssignableFrom<UserControl>(((TabItem)tabs.Items[index]!).Content);
            Assert.True(view.IsAttachedToVisualTree(), $"tab {index} ({view.GetType().Name}) is not shown");
            Assert.NotEmpty(view.GetVisualDescendants());
        }

        Close(window);
    });

    [Fact]
    public void A_dialog_shown_through_the_dialog_service_appears_in_the_dialog_host_with_its_template() => HeadlessUi.Run(async () =>
    {
        var window = await StartAsync();
        var model = (MainWindowViewModel)window.DataContext!;

        var about = model.ShowAboutCommand.ExecuteAsync(null);
        Pump(window);

        Assert.True(window.DialogLayer.IsVisible);
        var dialog = Assert.IsType<MessageDialogViewModel>(window.DialogHost.DialogContent);
        var panel = window.DialogHost.GetVisualDescendants().OfType<Grid>().First(g => g.Classes.Contains("dialogPanel"));
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == dialog.Title);

        dialog.RequestCancel();
        await about;
        Pump(window);
        Assert.False(window.DialogLayer.IsVisible);
        Close(window);
    });

    /// <summary>
    /// Runs App.StartAsync as Program.Main's desktop lifetime would, with the setup wizard already
    /// done and the close behaviour set to exit (settings.json in the data folder).
    /// </summary>
    private ClassicDesktopStyleApplicationLifetime? _desktop;

    private async Task<MainWindow> StartAsync()
    {
        Directory.CreateDirectory(Path.Combine(_data.Path, "config"));
        File.WriteAllText(
            Path.Combine(_data.Path, "config", "settings.json"),
            """{ "schemaVersion": 13, "ui": { "setupWizardCompleted": true, "closeBehavior": "Exit" } }""");
        _desktop = new ClassicDesktopStyleApplicationLifetime { Args = ["--data-dir", _data.Path] };
        await ((MultiGitGui.App.App)Application.Current!).StartAsync(_desktop);
        return Assert.IsType<MainWindow>(_desktop.MainWindow);
    }

    private static void Pump(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Closes the window without ending the shared headless session's lifetime.</summary>
    private void Close(MainWindow window)
    {
        _desktop!.MainWindow = null;
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }
}
