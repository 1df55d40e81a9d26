/*
 * Checks settings and workspace persistence in a data folder chosen with --data-dir. A second
 * store reads back what the first saved. A change that throws rolls back. A workspace change whose
 * debounced save failed is still written when the store is disposed. A corrupt settings file falls
 * back to defaults with a message. An unknown argument is reported without blocking the rest of
 * parsing.
 */
using MultiGitGui.Core;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Tests;

public class SettingsStorageTests
{
    [Fact]
    public void Settings_saved_in_the_data_dir_are_read_back_by_a_new_store()
    {
        using var temp = new TempFolder();
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", temp.Path]));
        Assert.Equal(StorageRootSource.CommandLine, storage.Layout.Source);
        // The settings file is placed inside the folder given on the command line.
        Assert.StartsWith(temp.Path, storage.Layout.SettingsFile);

        var first = new SettingsStore(storage);
        AppSettings? changed = null;
        // Changed fires with the new settings, so subscribers see the updated values.
        first.Changed += (_, settings) => changed = settings;
        first.Update(settings =>
        {
            settings.Ui.Language = "en";
            settings.Gerrit.BaseUrl = "https://review.example/";
        });
        Assert.Equal("en", changed?.Ui.Language);

        // Uses the "--data-dir=path" form, which must resolve to the same folder as the
        // two-argument form.
        var second = new SettingsStore(StorageLocationService.Resolve(BootstrapOptions.Parse([$"--data-dir={temp.Path}"])));
        Assert.Equal("en", second.Current.Ui.Language);
        Assert.Equal("https://review.example/", second.Current.Gerrit.BaseUrl);
        Assert.Empty(second.LoadMessages);
    }

    [Fact]
    public void A_settings_change_that_throws_leaves_the_saved_queries_as_they_were()
    {
        using var temp = new TempFolder();
        var store = new SettingsStore(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", temp.Path])));
        store.Update(settings => settings.Gerrit.SavedQueries.Add(new GerritSavedQuery { Name = "mine", Query = "is:open owner:self" }));

        // The exception reaches the caller, and the rename made before it must not stay in
        // Current, although it changed a nested list item.
        Assert.Throws<InvalidOperationException>(() => store.Update(settings =>
        {
            settings.Gerrit.SavedQueries[0].Name = "renamed";
            throw new InvalidOperationException();
        }));

        Assert.Equal("mine", Assert.Single(store.Current.Gerrit.SavedQueries).Name);
    }

    [Fact]
    public async Task A_workspace_change_whose_background_save_failed_is_written_at_shutdown()
    {
        using var temp = new TempFolder();
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", temp.Path]));
        var store = new WorkspaceStore(storage, new SettingsStore(storage));
        // A folder in the file's place makes the debounced write fail.
        Directory.CreateDirectory(storage.Layout.WorkspaceFile);

        store.UpdateSoon(workspace => workspace.Projects.Add(new Project { Name = "kept" }));
        // Gives the debounced write time to run into the folder and fail. Removing the folder
        // afterwards leaves the save at dispose as the only chance to write the file.
        await Task.Delay(2000);
        Directory.Delete(storage.Layout.WorkspaceFile);
        await store.DisposeAsync();

        Assert.Contains("kept", File.ReadAllText(storage.Layout.WorkspaceFile));
    }

    [Fact]
    public void A_corrupt_settings_file_gives_defaults_and_a_load_message()
    {
        using var temp = new TempFolder();
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", temp.Path]));
        // Written before the store is built, so loading meets invalid JSON.
        File.WriteAllText(storage.Layout.SettingsFile, "{ not json");

        var store = new SettingsStore(storage);

        Assert.Equal(new AppSettings().Ui.SidebarWidth, store.Current.Ui.SidebarWidth);
        var message = Assert.Single(store.LoadMessages);
        Assert.Contains("settings.json", message);
        // The corrupt file is gone from its path, so the next start does not read it again.
        Assert.False(File.Exists(storage.Layout.SettingsFile));
    }

    [Fact]
    public void Unknown_arguments_are_reported_not_rejected()
    {
        using var temp = new TempFolder();
        // The unknown flag comes first, yet the --data-dir after it is still applied, and the data
        // root is compared in normalized form.
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--bogus", "--data-dir", temp.Path]));

        Assert.Equal(PathUtilities.Normalize(temp.Path), storage.Layout.DataRoot);
        Assert.Contains(storage.Diagnostics, d => d.Message.Contains("--bogus"));
    }
}
