/*
 * Elevation kinds numbered 1 to 3, matching Windows token elevation types; a default zero names no
 * member.
 */
namespace ScreenTimeLimit.Core;

public enum TokenElevation
{
    /// <summary>TokenElevationTypeDefault.</summary>
    Default = 1,
    /// <summary>TokenElevationTypeFull — genuinely elevated.</summary>
    Full = 2,
    /// <summary>TokenElevationTypeLimited.</summary>
    Limited = 3,
}
