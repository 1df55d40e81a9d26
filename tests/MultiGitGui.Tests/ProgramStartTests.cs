/*
 * Drives the program's real start path inside a headless Avalonia session. StartAsync writes
 * config files into a temp data folder, runs App.StartAsync with a desktop lifetime and returns
 * its MainWindow. Each test then works the view model, calls Pump so queued dispatcher work and
 * layout bring the visual tree up to date, and inspects controls. Dialog commands return tasks
 * that finish only when the dialog is accepted or cancelled. Tests therefore start a command,
 * pump, act on window.DialogHost.DialogContent, then await. Close detaches the window from the
 * lifetime before closing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Storage;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.Views;

namespace MultiGitGui.Tests;

/// <summary>The program's start path (App.StartAsync) in the headless session, on a fresh data folder.</summary>
public sealed class ProgramStartTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test starts on its own empty data folder.
    /// </summary>
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void The_main_window_opens_with_its_view_model_and_every_tab_view_loads() => HeadlessUi.Run(async () =>
    {
        var window = await StartAsync();
        var model = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Single(window.GetVisualDescendants().OfType<SidebarView>());
        model.Toasts.Show("toast");
        // The toast is only rendered after the dispatcher runs its binding updates, hence the pump
        // before looking for its TextBlock.
        Pump(window);
        Assert.Contains(window.ToastItems.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "toast");

        var tabs = window.FindControl<TabControl>("MainTabs")!;
        // Each tab is selected in turn because only the selected tab's content is attached to the
        // visual tree; the check runs per selection.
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
    public void Files_deletes_the_selected_file_after_the_confirmation() => HeadlessUi.Run(async () =>
    {
        using var repo = new GitRepoFixture();
        repo.Write("junk.txt", "x");
        repo.Commit("first");
        var window = await StartAsync(repo.Path);
        var model = (MainWindowViewModel)window.DataContext!;
        // The repository written to workspace.json appears as a sidebar row; selecting it sets the
        // scope that Files reloads from.
        model.Sidebar.TryGetRows(repo.Path, out var rows);
        model.Sidebar.SelectRepository(rows[0]);
        await model.Files.ReloadAsync();
        model.Files.SelectedNode = model.Files.VisibleNodes.Single(n => n.Name == "junk.txt");

        // Not awaited yet: the delete waits on a confirmation dialog that only appears after
        // pumping.
        var delete = model.Files.DeleteCommand.ExecuteAsync(null);
        Pump(window);
        // Accepting completes the confirmation, which lets the pending delete go on and remove the
        // file.
        Assert.IsType<ConfirmDialogViewModel>(window.DialogHost.DialogContent).AcceptCommand.Execute(null);
        await delete;

        Assert.False(File.Exists(Path.Combine(repo.Path, "junk.txt")));
        Close(window);
    });

    [Fact]
    public void The_command_palette_narrows_to_the_typed_text_and_runs_fetch() => HeadlessUi.Run(async () =>
    {
        using var repo = new GitRepoFixture();
        var window = await StartAsync(repo.Path);
        var model = (MainWindowViewModel)window.DataContext!;

        // The palette command stays pending until its dialog closes, and the chosen command opens
        // a fetch dialog from inside it.
        var palette = model.OpenCommandPaletteCommand.ExecuteAsync(null);
        Pump(window);
        var dialog = Assert.IsType<CommandPaletteDialogViewModel>(window.DialogHost.DialogContent);
        dialog.Query = "fetch";
        // Typing "fetch" must narrow the list to exactly one match.
        Assert.Equal("fetch", Assert.Single(dialog.Matches).Command.Id);
        dialog.AcceptCommand.Execute(null);
        Pump(window);

        Assert.IsType<FetchDialogViewModel>(window.DialogHost.DialogContent);
        ((IDialogViewModel)window.DialogHost.DialogContent!).RequestCancel();
        await palette;
        Close(window);
    });

    [Fact]
    public void A_dialog_shown_through_the_dialog_service_appears_in_the_dialog_host_with_its_template() => HeadlessUi.Run(async () =>
    {
        var window = await StartAsync();
        var model = (MainWindowViewModel)window.DataContext!;

        var about = model.ShowAboutCommand.ExecuteAsync(null);
        Pump(window);

        // The dialog layer is visible while the about dialog is open and hidden again once it is
        // cancelled and the dispatcher has run.
        Assert.True(window.DialogLayer.IsVisible);
        var dialog = Assert.IsType<MessageDialogViewModel>(window.DialogHost.DialogContent);
        // Finding the title inside the panel with class "dialogPanel" shows that the view model
        // was rendered through its template, not just assigned.
        var panel = window.DialogHost.GetVisualDescendants().OfType<Grid>().First(g => g.Classes.Contains("dialogPanel"));
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == dialog.Title);

        dialog.RequestCancel();
        await about;
        Pump(window);
        Assert.False(window.DialogLayer.IsVisible);
        Close(window);
    });

    [Fact]
    public void A_dialog_shown_right_after_a_nested_one_closes_is_the_one_shown() => HeadlessUi.Run(async () =>
    {
        // Builds the container directly instead of through App.StartAsync and attaches the dialog
        // service to a bare MainWindow.
        await using var services = ServiceRegistration.Build(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])));
        var dialogs = (DialogService)services.GetRequiredService<IDialogService>();
        var window = new MainWindow();
        dialogs.Attach(window);
        window.Show();
        // parent stays open while nested is shown on top of it; cancelling the visible dialog
        // closes only nested.
        var parent = dialogs.ShowMessageAsync("parent", "p");
        Pump(window);
        var nested = dialogs.ShowMessageAsync("nested", "n");
        Pump(window);
        ((IDialogViewModel)window.DialogHost.DialogContent!).RequestCancel();
        await nested;

        // Once nested closes, parent is still pending underneath; the dialog shown next must be
        // the one in the host.
        var next = dialogs.ShowMessageAsync("next", "x");
        Pump(window);
        Assert.Equal("next", Assert.IsType<MessageDialogViewModel>(window.DialogHost.DialogContent).Title);
        // Closing the window is expected to complete both remaining dialog tasks, or WhenAll would
        // never return.
        window.Close();
        await Task.WhenAll(parent, next);
    });

    /// <summary>
    /// Runs App.StartAsync as Program.Main's desktop lifetime would, with the setup wizard already
    /// done and the close behaviour set to exit (settings.json in the data folder).
    /// </summary>
    private ClassicDesktopStyleApplicationLifetime? _desktop;

    private async Task<MainWindow> StartAsync(string? repositoryPath = null)
    {
        Directory.CreateDirectory(Path.Combine(_data.Path, "config"));
        // With no repository path, no workspace.json is written.
        if (repositoryPath is not null)
        {
            // The $$ raw string keeps single braces as literal JSON and interpolates only
            // {{repositoryPath}}.
            File.WriteAllText(Path.Combine(_data.Path, "config", "workspace.json"), $$"""
                { "schemaVersion": 5, "projects": [ { "name": "p", "repositories": [ { "path": "{{repositoryPath}}" } ] } ] }
                """);
        }
        File.WriteAllText(
            Path.Combine(_data.Path, "config", "settings.json"),
            """{ "schemaVersion": 13, "ui": { "setupWizardCompleted": true, "closeBehavior": "Exit" } }""");
        // The lifetime gets the same --data-dir argument Program.Main would pass, so
        // App.StartAsync reads the files just written.
        _desktop = new ClassicDesktopStyleApplicationLifetime { Args = ["--data-dir", _data.Path] };
        await ((MultiGitGui.App.App)Application.Current!).StartAsync(_desktop);
        return Assert.IsType<MainWindow>(_desktop.MainWindow);
    }

    private static void Pump(Window window)
    {
        // Jobs run, then layout, then jobs again, because layout can queue further work such as
        // template application and bindings.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Closes the window without ending the shared headless session's lifetime.</summary>
    private void Close(MainWindow window)
    {
        // MainWindow is cleared before the close so the lifetime does not treat it as its main
        // window closing.
        _desktop!.MainWindow = null;
        window.Close();
        // Runs the close handlers queued on the dispatcher before the next test uses the session.
        Dispatcher.UIThread.RunJobs();
    }
}
