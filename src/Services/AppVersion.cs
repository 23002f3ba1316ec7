/*
 * Produces a dotted four-part version string for an assembly, preferring its informational version
 * over its assembly version.
 */
using System.Reflection;

namespace zensaRix.Services;

public static class AppVersion
{
    public static string Current => Format(typeof(AppVersion).Assembly);

    public static string Format(Assembly assembly) =>
        Format(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            assembly.GetName().Version);

    internal static string FormatForTesting(string? informationalVersion, Version? assemblyVersion) =>
        Format(informationalVersion, assemblyVersion);

    private static string Format(string? informationalVersion, Version? assemblyVersion)
    {
        // Build metadata after the first '+' is dropped, so "1.2.3+abc" becomes "1.2.3". Without
        // an informational version, the assembly version is used with four fields.
        var value = !string.IsNullOrWhiteSpace(informationalVersion)
            ? informationalVersion.Split('+', 2)[0]
            : assemblyVersion?.ToString(4);

        if (Version.TryParse(value, out var version))
        {
            return string.Join(
                ".",
                version.Major,
                version.Minor,
                Math.Max(0, version.Build),
                Math.Max(0, version.Revision));
        }

        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }
}
