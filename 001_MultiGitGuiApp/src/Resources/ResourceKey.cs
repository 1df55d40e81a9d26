namespace MultiGitGui.App.Resources;

/// <summary>Localization keys the view models look up by constant.</summary>
public static class ResourceKey
{
    public const string ChangesConflicts = nameof(ChangesConflicts);
    public const string CheckoutStateAmbiguous = nameof(CheckoutStateAmbiguous);
    public const string CheckoutStateBlocked = nameof(CheckoutStateBlocked);
    public const string CheckoutStateCreate = nameof(CheckoutStateCreate);
    public const string CheckoutStateCurrent = nameof(CheckoutStateCurrent);
    public const string CheckoutStateLocal = nameof(CheckoutStateLocal);
    public const string CheckoutStateMissing = nameof(CheckoutStateMissing);
    public const string CheckoutStateRemote = nameof(CheckoutStateRemote);
    public const string WorktreeBranchRequired = nameof(WorktreeBranchRequired);
    public const string WorktreePath = nameof(WorktreePath);
    public const string WorktreePathNotEmpty = nameof(WorktreePathNotEmpty);
    public const string WorktreePathRequired = nameof(WorktreePathRequired);
}
