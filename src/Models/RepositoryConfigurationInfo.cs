/*
 * Describes a repository configuration for listing, with an optional version and a resume hint
 * that shows only when flagged.
 */
using Microsoft.UI.Xaml;

namespace TorveNia.Models;

public sealed class RepositoryConfigurationInfo
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public uint? VersionNumber { get; init; }
    public bool HasResumeHint { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string ReleaseDate { get; init; } = string.Empty;
    public string ResumeHintText { get; init; } = string.Empty;
    /// <summary>
    /// Follows HasResumeHint alone and does not check whether ResumeHintText is empty.
    /// </summary>
    public Visibility ResumeHintVisibility => HasResumeHint ? Visibility.Visible : Visibility.Collapsed;
}
