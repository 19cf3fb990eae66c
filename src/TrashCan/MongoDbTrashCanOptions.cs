using Misadex.Application.TrashCan;

namespace Misadex.Infrastructure.MongoDb.TrashCan;

/// <summary>Wire-up for the trash can.</summary>
public sealed class MongoDbTrashCanOptions
{
    /// <summary>The collection the trash can's records are kept in.</summary>
    public string CollectionName { get; set; } = "TrashCan";

    /// <summary>Whether to use transactions; <see langword="null"/> when not set.</summary>
    public bool? UseTransactions { get; set; }

    /// <summary>
    /// How old a copy of the living value is, while its record is in the database, before the retention
    /// task considers whether anyone still holds it.
    /// </summary>
    public TimeSpan StrayCopyAge { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a removed member is retained for before it, and the record of it, are removed for good;
    /// <see langword="null"/> keeps it indefinitely.
    /// </summary>
    public TimeSpan? RetentionHorizon { get; set; }

    /// <summary>How often that is considered — daily where nothing finer is needed.</summary>
    public TimeSpan RetentionInterval { get; set; } = TimeSpan.FromDays(1);

    /// <summary>The connection's retention policy, translated.</summary>
    public TrashCanRetentionPolicy RetentionPolicy()
        => RetentionHorizon is { } horizon ? TrashCanRetentionPolicy.KeepFor(horizon) : TrashCanRetentionPolicy.KeepIndefinitely;
}
