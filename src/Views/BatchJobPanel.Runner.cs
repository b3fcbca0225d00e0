using System.Globalization;
using System.Text;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.Views;

/// <summary>
/// The part of the batch job panel that creates no control: the types the view model returns, the
/// bounded parallel run over the devices and the report text. It sits in its own file so that the
/// view model and the tests compile it without the panel's controls.
/// </summary>
public sealed partial class BatchJobPanel
{
    /// <summary>
    /// What one device's job returns when it succeeds; a failure is thrown, and its message is
    /// shown against the device.
    /// </summary>
    public sealed class BatchJobResult
    {
    }

    /// <summary>
    /// One "label: value" line that names what the whole batch used, e.g. the Dallas file; shown
    /// under the title and written into the report.
    /// </summary>
    public sealed record BatchJobReportLine(string Label, string Value);

    internal enum BatchJobItemStatus
    {
        Pending,
        Running,
        Success,
        Failed
    }

    internal sealed class BatchJobItem(DeviceSummary device)
    {
        public DeviceSummary Device { get; } = device;

        public BatchJobItemStatus Status { get; set; }

        public double Progress { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Runs the work for every item that has not succeeded yet, so a second run is the Retry of the
    /// failed and unstarted ones, with at most <paramref name="threads"/> devices at once. Each
    /// started item ends Success or Failed with the exception's message; after cancellation the
    /// items that were still waiting stay Pending. <paramref name="changed"/> is called after each
    /// change of an item; with a UI synchronization context it runs on the UI thread, since the work
    /// is awaited on the caller's context and progress goes through <see cref="Progress{T}"/>.
    /// </summary>
    internal static async Task RunItemsAsync(
        IReadOnlyList<BatchJobItem> items,
        int threads,
        Func<DeviceSummary, CancellationToken, IProgress<double>, Task<BatchJobResult>> work,
        Action<BatchJobItem> changed,
        CancellationToken cancellationToken)
    {
        using SemaphoreSlim gate = new(Math.Max(1, threads));
        await Task.WhenAll(items
            .Where(item => item.Status != BatchJobItemStatus.Success)
            .Select(async item =>
            {
                item.Status = BatchJobItemStatus.Pending;
                item.Progress = 0;
                item.Message = string.Empty;
                changed(item);
                try
                {
                    await gate.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    // A waiter can still be granted the slot that a cancelled item frees.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    item.Status = BatchJobItemStatus.Running;
                    changed(item);
                    // A report posted before the work ended may arrive after it; only a running
                    // item takes it, so a finished row keeps its final progress.
                    await work(item.Device, cancellationToken, new Progress<double>(value =>
                    {
                        if (item.Status == BatchJobItemStatus.Running)
                        {
                            item.Progress = value;
                            changed(item);
                        }
                    }));
                    item.Status = BatchJobItemStatus.Success;
                    item.Progress = 100;
                }
                catch (Exception ex)
                {
                    item.Status = BatchJobItemStatus.Failed;
                    item.Message = ex is OperationCanceledException
                        ? UiLanguageService.Instance.Texts.OperationCanceled
                        : ex.Message;
                }
                finally
                {
                    gate.Release();
                }

                changed(item);
            }));
    }

    internal static string GetStatusText(BatchJobItemStatus status)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;
        return status switch
        {
            BatchJobItemStatus.Running => texts.BatchJobRunning,
            BatchJobItemStatus.Success => texts.DallasBatchSuccess,
            BatchJobItemStatus.Failed => texts.DallasBatchFailed,
            _ => texts.DallasBatchPending
        };
    }

    /// <summary>
    /// A plain text report: the header lines, then one tab-separated line per device with its name,
    /// description, status and message.
    /// </summary>
    internal static string BuildReport(
        string title,
        IReadOnlyList<BatchJobReportLine> reportLines,
        IReadOnlyList<BatchJobItem> items,
        DateTimeOffset started,
        DateTimeOffset? finished,
        DateTimeOffset saved)
    {
        UiTextCatalog texts = UiLanguageService.Instance.Texts;
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        StringBuilder report = new();
        report.AppendLine(texts.BatchJobReportTitle);
        report.AppendLine($"{texts.BatchJobReportSubject}: {title}");
        foreach (BatchJobReportLine line in reportLines)
        {
            report.AppendLine($"{line.Label}: {line.Value}");
        }

        report.AppendLine($"{texts.BatchJobReportStarted}: {started.ToString(TimeFormat, CultureInfo.InvariantCulture)}");
        report.AppendLine($"{texts.BatchJobReportFinished}: {finished?.ToString(TimeFormat, CultureInfo.InvariantCulture)}");
        report.AppendLine($"{texts.BatchJobReportSaved}: {saved.ToString(TimeFormat, CultureInfo.InvariantCulture)}");
        report.AppendLine($"{texts.BatchJobReportDevices}: {items.Count.ToString(CultureInfo.InvariantCulture)}");
        report.AppendLine();
        foreach (BatchJobItem item in items)
        {
            report.AppendLine($"{item.Device.Name}\t{item.Device.Description}\t{GetStatusText(item.Status)}\t{item.Message}");
        }

        return report.ToString();
    }
}
