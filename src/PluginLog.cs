/*
 * Static name strings for the plugin, built from one base name and a release number. The
 * properties are computed again on every read.
 */
using System;

namespace MelveVo.Plugin.Marketplace.Skroutz;

public static class PluginLog
{
    public const int ReleaseVersion = 100;

    public static string SystemName => "MelveVo.Skroutz";
    /// <summary>
    /// With ReleaseVersion at 100, this yields "MelveVo.Skroutz.100".
    /// </summary>
    public static string SystemName2 => $"{SystemName}.{ReleaseVersion}";
    public static string SystemName3 => $"{SystemName}.{ReleaseVersion}.700";
    public static string SystemName2All => "MelveVo.Skroutz";
    /// <summary>
    /// Uses this class's namespace, so moving the class changes the value.
    /// </summary>
    public static string Folder => typeof(PluginLog).Namespace;
    public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);
}
