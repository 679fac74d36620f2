using System;
using System.Reflection;

namespace CashMigrator.WinForms;

/// <summary>
/// Canonical app version for the UI: the assembly informational version,
/// or <see cref="DisplayFallback"/> when that is missing or empty.
/// </summary>
internal static class AppVersion
{
    /// <summary>
    /// Used only when no non-empty
    /// <see cref="AssemblyInformationalVersionAttribute.InformationalVersion"/> is available.
    /// </summary>
    public const string DisplayFallback = "1.1 141026";

    /// <summary>Version text for display (e.g. '1.20 240403').</summary>
    public static string Display { get; } = Resolve();

    /// <summary>
    /// Runs once, in the static initializer for Display, so the value is fixed for the process
    /// lifetime.
    /// </summary>
    private static string Resolve()
    {
        var attribute = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Whitespace-only text counts as missing and falls back.
        if (!string.IsNullOrWhiteSpace(attribute))
        {
            // Trim off build-metadata suffix like '+abc123' that SDK appends.
            var plus = attribute.IndexOf('+', StringComparison.Ordinal);
            // A version starting with '+' trims to an empty string, which is returned as is rather
            // than falling back.
            return plus >= 0 ? attribute[..plus] : attribute;
        }

        return DisplayFallback;
    }
}
