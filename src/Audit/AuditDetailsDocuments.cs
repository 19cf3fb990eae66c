using Misadex.Application.Audit;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.Audit;

/// <summary>
/// <para>
/// The mapping between a write's <see cref="AuditDetail"/> list and its
/// document, which is one document per write rather than one per detail.
/// The joining field is a string, not an <see cref="ObjectId"/>, so the
/// <b>_id</b> is the record's own id — unique on its own, and giving a
/// debugger a correlation id that reads the same in Mongo and in the
/// service's log.
/// </para>
/// <para>
/// Three reasons it is one document. A write is one detail or eleven —
/// a single change and the delete of a license with ten grants — and the
/// shapes a detail carries are irregular, so columns would be mostly
/// nulls. One document per write is what makes "what did this write
/// change" a single read rather than a join. And one document per write
/// is what makes Mongo's atomic single-document write buy the write path
/// what it already was.
/// </para>
/// </summary>
internal static class AuditDetailsDocuments
{
    internal const string OccurredAtElement = "OccurredAt";
    internal const string SubjectElement = "Subject";
    internal const string SubjectKindElement = "Kind";
    internal const string SubjectIdentifierElement = "Identifier";
    internal const string DetailsElement = "Details";
    private const string MemberElement = "Member";
    private const string BeforeElement = "Before";
    private const string AfterElement = "After";
    private const string SecretElement = "Secret";
    private const string KindElement = "Kind";
    private const string ValueElement = "Value";

    internal static BsonDocument ToDocument(
        Guid recordId,
        AuditSubject subject,
        DateTimeOffset occurredAt,
        IReadOnlyList<AuditDetail> details)
    {
        // The record id as a string in _id; a second write with the same id is refused by the
        // unique _id index.
        return new BsonDocument
        {
            { "_id", recordId.ToString() },
            { OccurredAtElement, new BsonDateTime(occurredAt.UtcDateTime) },
            { SubjectElement, Subject(subject) },
            { DetailsElement, new BsonArray(details.Select(Detail)) }
        };
    }

    internal static BsonDocument Subject(AuditSubject subject)
    {
        return new BsonDocument
        {
            { SubjectKindElement, subject.Kind },
            { SubjectIdentifierElement, subject.Identifier is null ? BsonNull.Value : new BsonString(subject.Identifier) }
        };
    }

    /// <summary>
    /// Only the details are read back; id, time and subject are left in the document for the
    /// queries.
    /// </summary>
    internal static IReadOnlyList<AuditDetail> FromDocument(BsonDocument document) =>
        new List<AuditDetail>(document[DetailsElement].AsBsonArray.Select(each => DetailFrom(each.AsBsonDocument)));

    private static BsonDocument Detail(AuditDetail detail) =>
        new()
        {
            { MemberElement, detail.Member },
            { BeforeElement, Value(detail.Before) },
            { AfterElement, Value(detail.After) },
            { SecretElement, detail.Secret }
        };

    private static AuditDetail DetailFrom(BsonDocument detail) =>
        new(
            detail[MemberElement].AsString,
            ValueFrom(detail[BeforeElement]),
            ValueFrom(detail[AfterElement]),
            detail[SecretElement].AsBoolean);

    /// <summary>
    /// A null value is stored as BSON null, not an empty document, so ValueFrom can tell "no value"
    /// from any kind.
    /// </summary>
    private static BsonValue Value(AuditValue? value) =>
        value is null
            ? BsonNull.Value
            : new BsonDocument
            {
                { KindElement, value.Kind.ToString() },
                {
                    ValueElement,
                    value.Kind switch
                    {
                        AuditValueKind.Text => new BsonString((string)value.Value),
                        AuditValueKind.Number => new BsonDecimal128((decimal)value.Value),
                        AuditValueKind.Flag => new BsonBoolean((bool)value.Value),

                        // The round-trip forms, not the display ones — these
                        // are parsed back.
                        AuditValueKind.Date => new BsonString(((DateOnly)value.Value).ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
                        AuditValueKind.Time => new BsonString(((TimeOnly)value.Value).ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
                        AuditValueKind.Instant => new BsonString(((DateTimeOffset)value.Value).ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
                        AuditValueKind.Duration => new BsonInt64(((TimeSpan)value.Value).Ticks),
                        AuditValueKind.Members =>
                            new BsonArray(((IReadOnlyList<AuditValue>)value.Value).Select(Value)),
                        _ => throw new InvalidOperationException($"No BSON form for {value.Kind}.")
                    }
                }
            };

    private static AuditValue? ValueFrom(BsonValue value)
    {
        if (value.IsBsonNull)
        {
            return null;
        }
        var document = value.AsBsonDocument;
        // Enum.Parse is case-sensitive by default and throws on an unknown name, so a document
        // from a kind this code lacks fails the whole read.
        var kind = Enum.Parse<AuditValueKind>(document[KindElement].AsString);
        var raw = document[ValueElement];
        return new AuditValue(
            kind,
            kind switch
            {
                AuditValueKind.Text => raw.AsString,
                AuditValueKind.Number => raw.AsDecimal,
                AuditValueKind.Flag => raw.AsBoolean,
                AuditValueKind.Date => DateOnly.ParseExact(raw.AsString, "O", System.Globalization.CultureInfo.InvariantCulture),
                AuditValueKind.Time => TimeOnly.ParseExact(raw.AsString, "O", System.Globalization.CultureInfo.InvariantCulture),
                AuditValueKind.Instant => DateTimeOffset.ParseExact(raw.AsString, "O", System.Globalization.CultureInfo.InvariantCulture),
                AuditValueKind.Duration => TimeSpan.FromTicks(raw.AsInt64),
                AuditValueKind.Members =>
                    new List<AuditValue>(raw.AsBsonArray.Select(ValueFrom)!),
                _ => throw new InvalidOperationException($"No value for {kind}.")
            });
    }
}

/// <summary>
/// The reading queries' indexes. Unlike the write path's enforcing
/// indexes these are an optimization: a write does not read the
/// collection back, and a reading collection without whole-collection
/// indexes is slower rather than wrong. Which is why the ensure is
/// <i>best-effort</i> — a deployment whose indexes cannot be created at
/// start (a permissions shape that allows reads and writes and no
/// administrative commands, in practice) still audits its writes and
/// still answers a reading query, until an operator adds these
/// indexes by hand.
/// </summary>
internal static class AuditIndexes
{
    /// <summary>The records' creation order, newest first.</summary>
    internal const string ByInstant = "Audit_OccurredAt_desc";
    /// <summary>
    /// Ascending here, unlike the records' descending index; a single-field index serves either
    /// sort direction.
    /// </summary>
    internal const string DetailsByInstant = "AuditDetails_OccurredAt";
    internal const string DetailsBySubject = "AuditDetails_Subject";

    internal static Task EnsureDetailsAsync(
        IMongoCollection<BsonDocument> details,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(details);
        return details.Indexes.CreateManyAsync(
            [
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys.Ascending(AuditDetailsDocuments.OccurredAtElement),
                    new CreateIndexOptions { Name = DetailsByInstant }),
                new CreateIndexModel<BsonDocument>(
                    Builders<BsonDocument>.IndexKeys
                        .Ascending($"{AuditDetailsDocuments.SubjectElement}.{AuditDetailsDocuments.SubjectKindElement}")
                        .Ascending($"{AuditDetailsDocuments.SubjectElement}.{AuditDetailsDocuments.SubjectIdentifierElement}"),
                    new CreateIndexOptions { Name = DetailsBySubject })
            ],
            cancellationToken);
    }

    internal static Task EnsureAsync(
        IMongoCollection<BsonDocument> records,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(records);
        var byInstant = new CreateIndexModel<BsonDocument>(
            Builders<BsonDocument>.IndexKeys.Descending(AuditDetailsDocuments.OccurredAtElement),
            new CreateIndexOptions { Name = ByInstant });
        // Creating an index that already exists with the same keys and name does nothing, so
        // running this on every start is harmless; same name with other keys makes the server
        // refuse it.
        return records.Indexes.CreateOneAsync(byInstant, cancellationToken: cancellationToken);
    }
}

/// <summary>
/// Makes the query-path indexes at start, once the database is
/// known. Best-effort, as <see cref="AuditIndexes"/> documents:
/// the queries <i>work</i> without the indexes, and a refusal to make them
/// (a missing administrative right the service otherwise has) must not
/// keep the service from starting — it logs what to do instead.
/// </summary>
internal sealed class AuditIndexesService : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly Func<IServiceProvider, IMongoDatabase> _database;
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Options.IOptions<MongoDbAuditOptions> _options;
    private readonly ILogger<AuditIndexesService> _logger;

    public AuditIndexesService(
        Func<IServiceProvider, IMongoDatabase> database,
        IServiceProvider services,
        Microsoft.Extensions.Options.IOptions<MongoDbAuditOptions> options,
        ILogger<AuditIndexesService> logger)
    {
        _database = database;
        _services = services;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The database is resolved here rather than in the constructor, so a failure to reach
            // it is caught below rather than failing construction.
            var db = _database(_services);
            // The records index goes first; if it throws, the details indexes are not attempted on
            // this start.
            await AuditIndexes.EnsureAsync(
                db.GetCollection<BsonDocument>(_options.Value.CollectionName),
                cancellationToken);
            await AuditIndexes.EnsureDetailsAsync(
                db.GetCollection<BsonDocument>(_options.Value.DetailsCollectionName),
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort, by design (the service-level comment): the
            // queries work without these and a refused ensure — a
            // permission shape that allows reads and writes and no
            // administrative commands — must not keep the service from
            // starting.
            _logger.LogError(
                ex,
                "The audit trail's indexes could not be made. The trail works without them, slower; the next start tries again.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
