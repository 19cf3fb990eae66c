using Misadex.Application.TrashCan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Misadex.Infrastructure.MongoDb.TrashCan;

/// <summary>
/// Purges the trash can's entries deleted before the retention horizon, at start and then every
/// <see cref="MongoDbTrashCanOptions.RetentionInterval"/>. A pass that fails is logged, and the
/// next interval tries again.
/// </summary>
internal sealed class TrashCanRetentionService(
    ITrashCanRetention retention,
    IOptions<MongoDbTrashCanOptions> options,
    TimeProvider time,
    ILogger<TrashCanRetentionService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.Value.RetentionInterval, time);
        do
        {
            try
            {
                await PurgeExpiredAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "The trash can's expired entries could not be purged; the next interval tries again.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>One pass: with a horizon, every entry deleted before it is purged.</summary>
    internal async Task PurgeExpiredAsync(CancellationToken ct)
    {
        if (options.Value.RetentionPolicy().Horizon is not { } horizon)
        {
            return;
        }

        foreach (var entry in await retention.ListDeletedBeforeAsync(time.GetUtcNow() - horizon, ct))
        {
            await retention.PurgeAsync(entry.Id, ct);
        }
    }
}
