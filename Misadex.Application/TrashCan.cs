using Misadex.Application.Persistence;

namespace Misadex.Application.TrashCan;

/// <summary>What the trash can keeps of a deleted record of a kind.</summary>
public enum TrashCanKeeping
{
    /// <summary>Nothing: the record is only removed.</summary>
    Never,

    /// <summary>The stored document, for restore.</summary>
    MetaData,
}

/// <summary>
/// One kind of record the trash can knows: its record type, the collection it is stored in, what
/// is kept of it, the stored fields it has dropped and the members it holds secret.
/// </summary>
public sealed record TrashCanKind(
    string Name,
    Type RecordType,
    string StoredIn,
    TrashCanKeeping Keeping,
    IReadOnlyList<string> DroppedFields,
    IReadOnlyCollection<string> SecretMembers);

/// <summary>The kinds a caller gives the trash can.</summary>
public sealed class TrashCanRegistration(params IEnumerable<TrashCanKind> kinds)
{
    private readonly List<TrashCanKind> _kinds = [.. kinds];

    /// <summary>The kind of a record type, or <see langword="null"/>.</summary>
    public TrashCanKind? KindOf(Type recordType) => _kinds.Find(kind => kind.RecordType == recordType);

    /// <summary>The kind of a name, or <see langword="null"/>.</summary>
    public TrashCanKind? KindNamed(string name) => _kinds.Find(kind => kind.Name == name);
}

/// <summary>A record of a kind, by its id as text.</summary>
public sealed record TrashCanReference(string Kind, string Id);

/// <summary>
/// A record to delete: its type, its id as text, the version the caller read
/// (<see langword="null"/>: unchecked), and the companion records deleted with it.
/// </summary>
public sealed record TrashCanDeletion(
    Type RecordType,
    string Id,
    long? Version,
    IReadOnlyList<(Type RecordType, IReadOnlyList<string> Ids)> WithRecords);

/// <summary>A deletion into the trash can, what it belongs to and when it is made.</summary>
public sealed record TrashCanMove(TrashCanDeletion Deletion, TrashCanReference? BelongsTo, DateTimeOffset DeletedAt);

/// <summary>Which entries to list; <see langword="null"/> filters nothing.</summary>
public sealed record TrashCanQuery(string? Kind, TrashCanReference? BelongsTo);

/// <summary>One entry of the trash can: its id, the deleted record, what it belongs to, and when.</summary>
public sealed record TrashCanEntry(string Id, TrashCanReference Record, TrashCanReference? BelongsTo, DateTimeOffset DeletedAt);

/// <summary>One stored field of a deleted document, as a living type names it.</summary>
public sealed record DeletedField(
    string Path,
    string? Text = null,
    bool Hidden = false,
    DateOnly? DateOnly = null,
    DateTimeOffset? When = null);

/// <summary>One document an entry holds, read back.</summary>
public sealed record DeletedDocument(
    TrashCanReference Record,
    object? Value,
    string? Unreadable,
    bool OccupiesPlace,
    IReadOnlyList<DeletedField> Fields);

/// <summary>An entry and the documents it holds.</summary>
public sealed record TrashCanContents(TrashCanEntry Entry, IReadOnlyList<DeletedDocument> Documents);

/// <summary>How a restore ended: restored, gone, or the id taken by another record.</summary>
public sealed record TrashCanRestoreResult
{
    private TrashCanRestoreResult(string outcome, TrashCanReference? takenBy)
    {
        Outcome = outcome;
        TakenBy = takenBy;
    }

    public static TrashCanRestoreResult Restored { get; } = new(nameof(Restored), null);

    public static TrashCanRestoreResult Gone { get; } = new(nameof(Gone), null);

    public string Outcome { get; }

    /// <summary>The record whose id is taken, when that stopped the restore.</summary>
    public TrashCanReference? TakenBy { get; }

    public static TrashCanRestoreResult IdTakenBy(TrashCanReference record) => new(nameof(IdTakenBy), record);

    public override string ToString() => TakenBy is null ? Outcome : $"{Outcome} {TakenBy.Kind} {TakenBy.Id}";
}

/// <summary>How long deleted records are kept.</summary>
public sealed record TrashCanRetentionPolicy
{
    private TrashCanRetentionPolicy(TimeSpan? horizon) => Horizon = horizon;

    public static TrashCanRetentionPolicy KeepIndefinitely { get; } = new((TimeSpan?)null);

    /// <summary>How long an entry is kept; <see langword="null"/> keeps it indefinitely.</summary>
    public TimeSpan? Horizon { get; }

    public static TrashCanRetentionPolicy KeepFor(TimeSpan horizon) => new(horizon);
}

public interface ITrashCanStore
{
    Task<SaveOutcome> MoveAsync(TrashCanMove move, CancellationToken ct = default);

    Task<IReadOnlyList<TrashCanEntry>> ListAsync(TrashCanQuery query, CancellationToken ct = default);

    Task<TrashCanEntry?> FindAsync(string entryId, CancellationToken ct = default);

    Task<TrashCanContents?> ReadAsync(string entryId, CancellationToken ct = default);

    Task<TrashCanRestoreResult> RestoreAsync(string entryId, CancellationToken ct = default);

    Task<bool> PurgeAsync(string entryId, CancellationToken ct = default);
}

/// <summary>What the retention task needs: the entries deleted before a time, and their purge.</summary>
public interface ITrashCanRetention
{
    Task<IReadOnlyList<TrashCanEntry>> ListDeletedBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default);

    Task<bool> PurgeAsync(string entryId, CancellationToken ct = default);
}
