/*
 * Reads the assembly version once as major.minor.build, falling back to "0.0.0" when the assembly
 * has none.
 */
namespace Melvavan.Connecteur;

/// <summary>Version du connecteur installé.</summary>
public static class UpdateNotifier
{
    public static string Installed { get; } =
        typeof(UpdateNotifier).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
