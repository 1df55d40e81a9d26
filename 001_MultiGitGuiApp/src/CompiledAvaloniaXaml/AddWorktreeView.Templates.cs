using System;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The dialog builders DialogHost's template markup joins, through
    /// <c>{views:BuiltContent {x:Static compiled:AddWorktreeView.Name}}</c>.
    /// </summary>
    public partial class AddWorktreeView
    {
        public static readonly Func<IServiceProvider, object> StashPicker = MergeDialogClosure.BuildDialogTree;
        public static readonly Func<IServiceProvider, object> Clean = MergeDialogClosure.BuildCleanDialog;
        public static readonly Func<IServiceProvider, object> SetupWizard = AddWorktreeViewClosure.BuildWizardView;
        public static readonly Func<IServiceProvider, object> Clone = AddWorktreeViewClosure.BuildDialog;
        public static readonly Func<IServiceProvider, object> InitRepository = AddWorktreeViewClosure.Build;
        public static readonly Func<IServiceProvider, object> ScanRepositories = AddWorktreeViewClosure.BuildScanReposDialog;
        public static readonly Func<IServiceProvider, object> Feedback = DialogBuildClosure.BuildDialog;
        public static readonly Func<IServiceProvider, object> Update = DialogBuildClosure.BuildUpdateDialog;
        public static readonly Func<IServiceProvider, object> Merge = MergeDialogClosure.BuildDialog;
        public static readonly Func<IServiceProvider, object> Rebase = MergeDialogClosure.BuildContent;
        public static readonly Func<IServiceProvider, object> InteractiveRebase = AddWorktreeViewClosure.BuildDialogTree;
        public static readonly Func<IServiceProvider, object> AddWorktree = AddWorktreeViewClosure.BuildContent;
        public static readonly Func<IServiceProvider, object> GerritCherryPick = DialogBuildClosure2.BuildCherryPickDialog;
    }
}
