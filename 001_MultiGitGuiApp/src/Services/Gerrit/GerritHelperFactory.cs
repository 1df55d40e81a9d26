/*
 * Lazily resolves a single GerritHelperViewModel from the service provider and returns that same
 * instance on every later call. All access goes through one lock, so concurrent first calls
 * resolve it once. CreateCount only rises when resolution succeeds, and because the instance is
 * never reset it stays at zero or one. If GetRequiredService throws, nothing is cached and the
 * next call tries again.
 */
using System;
using MultiGitGui.App.ViewModels.Gerrit;
using Microsoft.Extensions.DependencyInjection;

namespace MultiGitGui.App.Services.Gerrit;

public sealed class GerritHelperFactory
{
    private readonly IServiceProvider _services;
    public int CreateCount { get; private set; }
    private readonly object _gate = new();
    private GerritHelperViewModel? _instance;

    public GerritHelperFactory(IServiceProvider services)
    {
        _services = services;
    }

    public GerritHelperViewModel GetOrCreate()
    {
        lock (_gate)
        {
            if (_instance is not null)
                return _instance;

            _instance = _services.GetRequiredService<GerritHelperViewModel>();
            CreateCount++;
            return _instance;
        }
    }

    public bool IsCreated
    {
        get
        {
            lock (_gate)
                return _instance is not null;
        }
    }

    public GerritHelperViewModel? Current
    {
        get
        {
            lock (_gate)
                return _instance;
        }
    }
}
