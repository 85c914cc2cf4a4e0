namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// How the platform's install folder is found. The default fallback order follows the
    /// order of the members.
    /// </summary>
    public enum AssemblyResolveType
    {
        Auto,
        Directory,
        EnvironmentVariable,
        UserPrompt
    }
}
