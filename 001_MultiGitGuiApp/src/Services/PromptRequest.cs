namespace MultiGitGui.App.Services;

public sealed record PromptRequest
{
    public required string Title { get; init; }
    public required string Label { get; init; }
    public string InitialValue { get; init; }
    public string Watermark { get; init; }
    public string Hint { get; init; }
    public Func<string, string>? Validate { get; init; }
    public string OptionLabel { get; init; }
    public string OptionHint { get; init; }
    public bool OptionInitiallyChecked { get; init; }
}

public sealed record PromptResult(string Value, bool IsOptionChecked);
