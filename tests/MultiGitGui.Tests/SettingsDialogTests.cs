/*
 * Drives the settings dialog and the setup wizard view models that the container hands out, then
 * checks the outcome in settings.json, in the store and through its Changed event. A save that
 * fails validation must not complete the dialog, raise Changed or write the file. The wizard test
 * builds a second container on the same data folder so that the completion flag has to come back
 * from disk.
 */
using Microsoft.Extensions.DependencyInjection;
using MultiGitGui.App;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

/// <summary>The settings dialog and the setup wizard as ServiceRegistration joins them, on a temp data folder.</summary>
public sealed class SettingsDialogTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own data folder, removed in
    /// Dispose.
    /// </summary>
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Each call builds an independent provider that reads whatever settings.json is already in the
    /// folder.
    /// </summary>
    private ServiceProvider Build() =>
        ServiceRegistration.Build(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])));

    [Fact]
    public async Task A_saved_setting_is_in_settings_json_and_raises_Changed()
    {
        await using var services = Build();
        var store = services.GetRequiredService<ISettingsStore>();
        AppSettings? changed = null;
        store.Changed += (_, settings) => changed = settings;
        var dialog = services.GetRequiredService<DialogViewModelFactory>().Settings();
        object? result = null;
        dialog.Completed = r => result = r;

        dialog.Theme = ThemePreference.Light;
        dialog.LocalParallelism = 2;
        dialog.AddEnvironmentVariableCommand.Execute(null);
        dialog.EnvironmentVariables[0].Key = "GIT_AUTHOR_NAME";
        dialog.EnvironmentVariables[0].Value = "Settings Test";
        // On success the dialog reports true through Completed, as the first assertion expects.
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.Equal(true, result);
        Assert.Equal(ThemePreference.Light, changed?.Ui.Theme);
        var json = File.ReadAllText(Path.Combine(_data.Path, "config", "settings.json"));
        Assert.Contains("\"theme\": \"Light\"", json);
        Assert.Contains("\"localParallelism\": 2", json);
        Assert.Contains("\"GIT_AUTHOR_NAME\": \"Settings Test\"", json);
        // Reading the variable back from the built git environment shows that the saved value
        // reaches the environment git runs with, not only the file.
        Assert.Equal("Settings Test", services.GetRequiredService<MultiGitGui.Core.Git.IGitEnvironment>().BuildEnvironment()["GIT_AUTHOR_NAME"]);
    }

    [Fact]
    public async Task A_git_executable_that_does_not_exist_is_refused_and_nothing_is_saved()
    {
        await using var services = Build();
        var store = services.GetRequiredService<ISettingsStore>();
        var changes = 0;
        store.Changed += (_, _) => changes++;
        var dialog = services.GetRequiredService<DialogViewModelFactory>().Settings();
        var completed = false;
        dialog.Completed = _ => completed = true;

        dialog.Theme = ThemePreference.Light;
        dialog.ExecutablePath = Path.Combine(_data.Path, "no-such-git");
        await dialog.SaveCommand.ExecuteAsync(null);

        Assert.False(completed);
        Assert.True(dialog.GitValidationFailed);
        Assert.False(string.IsNullOrEmpty(dialog.ErrorMessage));
        Assert.Equal(0, changes);
        Assert.Null(store.Current.Git.ExecutablePath);
        // The missing file shows that nothing at all was written, not just that the stored values
        // are unchanged.
        Assert.False(File.Exists(Path.Combine(_data.Path, "config", "settings.json")));
    }

    [Fact]
    public async Task The_finished_wizard_is_recorded_and_not_offered_at_the_next_start()
    {
        await using (var services = Build())
        {
            Assert.False(services.GetRequiredService<ISettingsStore>().Current.Ui.SetupWizardCompleted);
            var wizard = services.GetRequiredService<DialogViewModelFactory>().SetupWizard();
            object? result = null;
            wizard.Completed = r => result = r;

            wizard.AnimationsEnabled = true;
            wizard.NextCommand.Execute(null);
            wizard.NextCommand.Execute(null);
            wizard.NextCommand.Execute(null);
            // Finish is awaited because it saves before completing, and the next container relies
            // on that save.
            await wizard.FinishCommand.ExecuteAsync(null);

            Assert.Equal(true, result);
        }

        // App.MaybeShowSetupWizardAsync offers the wizard only while this is false.
        await using var next = Build();
        var settings = next.GetRequiredService<ISettingsStore>().Current;
        Assert.True(settings.Ui.SetupWizardCompleted);
        // AnimationsEnabled set to true in the wizard is expected back as ReduceMotion false.
        Assert.False(settings.Ui.ReduceMotion);
    }
}
