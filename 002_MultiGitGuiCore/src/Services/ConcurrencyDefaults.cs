namespace MultiGitGui.Core.Services;

public static class ConcurrencyDefaults
{
    public const int MinLocal = 2;
    public const int MaxLocal = 64;

    public const int MinNetwork = 2;
    public const int MaxNetwork = 32;

    /// <summary>
    /// With 8 processors both limits are 16. With 40 processors the product is 80, which clamps to
    /// 64 for local and 32 for network.
    /// </summary>
    public static int AutoLocal => Math.Clamp(Environment.ProcessorCount * 2, MinLocal, MaxLocal);

    public static int AutoNetwork => Math.Clamp(Environment.ProcessorCount * 2, MinNetwork, MaxNetwork);

    /// <summary>Resolves a configured local limit, with zero or negative meaning automatic.</summary>
    public static int ResolveLocal(int configured)
    {
        // Zero or negative falls back to the processor-based default.
        if (configured <= 0)
        {
            return AutoLocal;
        }

        return Math.Clamp(configured, MinLocal - 1, MaxLocal);
    }

    /// <summary>Resolves a configured network limit, with zero or negative meaning automatic.</summary>
    public static int ResolveNetwork(int configured)
    {
        if (configured <= 0)
        {
            return AutoNetwork;
        }

        return Math.Clamp(configured, MinNetwork - 1, MaxNetwork);
    }
}
