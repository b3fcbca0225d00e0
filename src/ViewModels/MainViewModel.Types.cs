/*
 * Holds the data shapes the main view model uses: immutable records for the outcome of application
 * and catalog update checks and for release notes, and private classes that describe one
 * advanced-operation catalog entry with its availability, capabilities and display settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public readonly partial record struct ApplicationUpdateCheckResult(
        bool Success,
        bool UpdateAvailable,
        string? AvailableVersion,
        string? DownloadUrl);

    public readonly record struct ApplicationReleaseNotesInfo(
        string Version,
        IReadOnlyList<string> Items);

    /// <summary>
    /// Same shape as the application result but with no download URL.
    /// </summary>
    public readonly record struct CatalogUpdateCheckResult(
        bool Success,
        bool UpdateAvailable,
        string? AvailableVersion);

    #region Advanced operation catalog entries

    private sealed class AdvancedCatalogEntry
    {
        public required string Name { get; init; }

        /// <summary>
        /// Kept as a raw JsonElement, so this type does not fix the description's JSON shape.
        /// </summary>
        public JsonElement? Description { get; init; }

        public string? LogLabel { get; init; }

        public uint? Pid { get; init; }

        public int InputCount { get; init; }

        public string? InputHint { get; init; }

        /// <summary>
        /// Nullable; each string key maps to a minimum firmware version.
        /// </summary>
        public Dictionary<string, AdvancedAvailabilityCatalogEntry>? Availability { get; init; }

        public required AdvancedCapabilitiesCatalogEntry Capabilities { get; init; }

        /// <summary>
        /// Both properties are required, so object initializers must set them.
        /// </summary>
        public required AdvancedDisplayCatalogEntry Display { get; init; }
    }

    private sealed class AdvancedAvailabilityCatalogEntry
    {
        public uint MinFirmwareVer { get; init; }
    }

    private sealed class AdvancedCapabilitiesCatalogEntry
    {
        public bool Get { get; init; }

        public bool Set { get; init; }
    }

    private sealed class AdvancedDisplayCatalogEntry
    {
        public required string Prefix { get; init; }

        public int ValueCount { get; init; }
    }

    #endregion
}
