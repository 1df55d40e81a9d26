using System;
using Avalonia.Markup.Xaml;

namespace MultiGitGui.App.Views;

/// <summary>
/// Markup's way into a code builder (the compiled form of a markup template, kept as C#):
/// <c>{views:BuiltContent {x:Static T.Builder}}</c> calls the builder with the markup's own service
/// provider, so its text, resource and root-object lookups resolve as they would in markup, and
/// returns the control it builds.
/// </summary>
public sealed class BuiltContentExtension : MarkupExtension
{
    public BuiltContentExtension(Func<IServiceProvider, object> builder) => Builder = builder;

    public Func<IServiceProvider, object> Builder { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Builder(serviceProvider);
}
