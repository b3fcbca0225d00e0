/*
 * Tests BatchJobPanel.RunItemsAsync with a local work delegate that stands in for the per-device
 * job, then asserts each item's status, message and progress. In each test, RunItemsAsync is
 * called twice on the same item list, and the second call shows which items a retry picks up. The
 * first test checks the limit on devices run at once and that failures are retried. The second
 * checks what cancellation leaves behind.
 */
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Views;

namespace TorveNia.Tests;

/// <summary>
/// The batch job panel's run over the selected devices, below the panel's controls.
/// </summary>
public sealed class BatchJobRunnerTests
{
    private static readonly UiTextCatalog Texts = UiLanguageService.Instance.Texts;

    [Fact]
    public async Task BatchRunsAtMostThreadsDevicesAtOnceAndRetriesOnlyTheFailed()
    {
        var items = Enumerable.Range(1, 5).Select(i => new BatchJobPanel.BatchJobItem(Device($"dev{i}"))).ToList();
        var gate = new object();
        // Both counters are changed only under gate. With five items, a limit of 2 and a 50 ms
        // delay per call, the peak should reach exactly 2: 1 would mean the runs never overlapped,
        // and 3 would mean the limit was broken.
        int running = 0, maxRunning = 0;
        // Work reads this on every call, so clearing it before the second run lets dev3 succeed.
        bool failDev3 = true;
        var calls = new List<string>();
        async Task<BatchJobPanel.BatchJobResult> Work(DeviceSummary device, CancellationToken token, IProgress<double> progress)
        {
            lock (gate)
            {
                calls.Add(device.Name);
                maxRunning = Math.Max(maxRunning, ++running);
            }

            await Task.Delay(50, token);
            lock (gate)
            {
                running--;
            }

            // The throw comes after running is decremented, so a failing call still leaves the
            // count balanced.
            return failDev3 && device.Name == "dev3" ? throw new InvalidOperationException("No reply.") : new BatchJobPanel.BatchJobResult();
        }

        await BatchJobPanel.RunItemsAsync(items, 2, Work, _ => { }, CancellationToken.None);

        Assert.Equal(2, maxRunning);
        Assert.Equal(5, calls.Count);
        Assert.Equal(BatchJobPanel.BatchJobItemStatus.Failed, items[2].Status);
        Assert.Equal("No reply.", items[2].Message);
        Assert.All(items.Where(item => item != items[2]), item => Assert.Equal((BatchJobPanel.BatchJobItemStatus.Success, 100d), (item.Status, item.Progress)));

        // On the second run, only the failed item is handed to Work again, and its old message is
        // cleared on success.
        failDev3 = false;
        calls.Clear();
        await BatchJobPanel.RunItemsAsync(items, 2, Work, _ => { }, CancellationToken.None);

        Assert.Equal(["dev3"], calls);
        Assert.All(items, item => Assert.Equal(BatchJobPanel.BatchJobItemStatus.Success, item.Status));
        Assert.Equal(string.Empty, items[2].Message);
    }

    [Fact]
    public async Task CancelFailsTheRunningDeviceAndLeavesTheWaitingOnesForRetry()
    {
        var items = Enumerable.Range(1, 3).Select(i => new BatchJobPanel.BatchJobItem(Device($"dev{i}"))).ToList();
        using var cancellation = new CancellationTokenSource();
        var firstStarted = new TaskCompletionSource();
        // With one device at a time, only dev1 starts, and its infinite delay ends only when the
        // token is cancelled.
        Task run = BatchJobPanel.RunItemsAsync(items, 1, async (_, token, _) =>
        {
            firstStarted.TrySetResult();
            await Task.Delay(Timeout.Infinite, token);
            return new BatchJobPanel.BatchJobResult();
        }, _ => { }, cancellation.Token);
        // Waiting here makes sure the cancel hits an item that is already running, not the run
        // before any item starts.
        await firstStarted.Task;
        cancellation.Cancel();
        await run;

        Assert.Equal((BatchJobPanel.BatchJobItemStatus.Failed, Texts.OperationCanceled), (items[0].Status, items[0].Message));
        Assert.All(items.Skip(1), item => Assert.Equal(BatchJobPanel.BatchJobItemStatus.Pending, item.Status));

        var ran = new List<string>();
        // The retry takes the cancelled Failed item and the still Pending ones alike, in list
        // order.
        await BatchJobPanel.RunItemsAsync(items, 1, (device, _, _) =>
        {
            ran.Add(device.Name);
            return Task.FromResult(new BatchJobPanel.BatchJobResult());
        }, _ => { }, CancellationToken.None);

        Assert.Equal(["dev1", "dev2", "dev3"], ran);
    }

    private static DeviceSummary Device(string name) => new()
    {
        DeviceId = name,
        Name = name,
        Description = $"{name} bus",
        Identifier = $"IMEI {name}",
        FirmwareVersion = string.Empty,
        Endpoint = string.Empty,
        LastSeen = string.Empty,
        Notes = string.Empty,
        ConnectionKind = ConnectionKind.RemoteServer,
        FamilyCode = 6
    };
}
