/*
 * Describes a configuration warning or error through its severity, message and the Pid/Length
 * pairs it concerns. The first target also supplies the convenience TargetPid and TargetLength
 * values.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml.Controls;

namespace TorveNia.ViewModels
{
    public sealed class ConfigurationWarningViewModel
    {
        public ConfigurationWarningViewModel()
        {
        }

        /// <summary>
        /// SetsRequiredMembers lets callers use this constructor without setting Message in an
        /// object initializer.
        /// </summary>
        [SetsRequiredMembers]
        public ConfigurationWarningViewModel(
            InfoBarSeverity severity,
            string message,
            IReadOnlyList<ConfigurationWarningTarget> targets,
            string fileScopeMessage)
        {
            Severity = severity;
            Message = message;
            Targets = targets;
        }

        public required string Message { get; init; }

        public InfoBarSeverity Severity { get; init; } = InfoBarSeverity.Warning;

        public IReadOnlyList<ConfigurationWarningTarget> Targets { get; init; } = [];

        /// <summary>
        /// Null when Targets is empty. Only the first target is reflected here and in TargetLength.
        /// </summary>
        public ushort? TargetPid => Targets.FirstOrDefault()?.Pid;

        public ushort? TargetLength => Targets.FirstOrDefault()?.Length;
    }

    public sealed record ConfigurationWarningTarget(ushort Pid, ushort Length);
}
