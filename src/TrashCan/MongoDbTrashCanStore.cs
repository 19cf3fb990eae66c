/*
 * Moves a deleted document and its named companions out of their collections into one entry of a
 * trash collection, lists and reads those entries, and then puts their documents back or drops
 * them. Each kind is reached through a KindMapping, built once per kind name and cached, which
 * supplies the collection, the id parsing, the version field and the comparison that tells a
 * restored copy from a different one. Writes go through RunAsync. It runs them in a session
 * transaction; without one, each step undoes its own earlier writes before it throws an Abort that
 * carries the answer. Listing and reading hide entries whose documents are all back unchanged, and
 * may remove such entries once they are old enough.
 */
using System.Collections.Concurrent;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using MongoDB.Bson;

namespace Misadex.Infrastructure.MongoDb.TrashCan;

/// <summary>A trash can kept in MongoDB. A deleted document is stored as it was, together with
/// the companion documents deleted with it, in one entry of the trash can's own collection, and
/// restored as it was.
///
/// Every kind is reached through one mapping, so a collection whose key or version field
/// carries another name is handled the same way.
///
/// Where the server runs transactions, a move and a restore are each one transaction. Against a
/// server that cannot run one, the same steps run in order, and what was already done is undone
/// when a step fails.</summary>
internal sealed class MongoDbTrashCanStore :
    ITrashCanStore,
    ITrashCanRetention
{
    /// <summary>
    /// Names of the three indexes that CreateIndexesAsync builds on the entries collection. Each
    /// index ends in DeletedAt and _id descending, so a filtered listing can take its newest-first
    /// order from the index.
    /// </summary>
    internal const string NewestIndex = "Misadex_TrashCan_Newest";
    internal const string KindIndex = "Misadex_TrashCan_Kind";
    internal const string BelongsToIndex = "Misadex_TrashCan_BelongsTo";

    private readonly IMongoDatabase _database;
    private readonly TrashCanRegistration _registration;
    private readonly MongoDbTrashCanOptions _options;
    private readonly TimeProvider _time;
    private readonly IMongoCollection<BsonDocument> _entries;
    /// <summary>
    /// Holds one KindMapping per kind name, compared ordinally, so repeated calls share a mapping
    /// and a reference comparison of mappings, as in Companions, holds for the same kind.
    /// </summary>
    private readonly ConcurrentDictionary<string, KindMapping> _mappings =
        new(StringComparer.Ordinal);
    /// <summary>
    /// These wrap the transaction decision and the index creation. MoveAsync and the listings await
    /// _indexes before they touch the entries; finds, reads, restores and purges do not.
    /// </summary>
    private readonly Once<bool> _transactions;
    private readonly Once<bool> _indexes;

    /// <summary>
    /// Nulls are rejected before anything is stored, and the options value is read once here.
    /// </summary>
    public MongoDbTrashCanStore(
        IMongoDatabase database,
        TrashCanRegistration registration,
        IOptions<MongoDbTrashCanOptions> options,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(time);

        _database = database;
        _registration = registration;
        _options = options.Value;
        _time = time;
        _entries = database.GetCollection<BsonDocument>(_options.CollectionName);
        _transactions = new Once<bool>(DecideTransactionsAsync);
        _indexes = new Once<bool>(CreateIndexesAsync);
    }

    /// <summary>Whether writes run as transactions — taken from the options, or else decided once
    /// by asking the server: a replica set and a sharded cluster run them.</summary>
    internal Task<bool> UsesTransactionsAsync() => _transactions.GetAsync();

    // --- The store ---

    public async Task<SaveOutcome> MoveAsync(
        TrashCanMove move,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(move);

        await _indexes.GetAsync();
        // Throws InvalidOperationException before any write starts when the deleted record's type
        // has no registered kind; Companions checks companion types the same way.
        var main = Mapping(Kind(move.Deletion.RecordType));
        var mainId = main.Id(move.Deletion.Id);
        var record = new TrashCanReference(main.Kind.Name, main.Text(mainId));
        // Companions are resolved before the write starts, so a transaction that the driver runs
        // again reuses the same id lists.
        var with = Companions(move.Deletion, main, mainId);

        return await RunAsync(async session =>
        {
            var document = await FindOneAsync(
                main.Collection,
                session,
                ById(mainId),
                ct);
            if (document is null)
                throw new Abort<SaveOutcome>(SaveOutcome.NotFound);

            // A version is checked only when the deletion carries one. For example, a deletion at
            // version 4 against a stored version 5 ends as VersionConflict before anything is
            // written.
            if (move.Deletion.Version is { } version
                && main.VersionOf(document) != version)
                throw new Abort<SaveOutcome>(SaveOutcome.VersionConflict);

            // Only what may be kept lands in the can: the main document first, then its
            // companions in the order they were named. A kind that is never kept is only removed.
            var kept = new List<(KindMapping Mapping, TrashCanReference Record, BsonDocument Document)>();
            // When the main kind is never kept, kept stays empty: no entry is written, and every
            // companion is removed by the delete-many step at the end.
            if (main.Kind.Keeping != TrashCanKeeping.Never)
            {
                kept.Add((main, record, document));
                foreach (var (companion, ids) in with.Where(each =>
                             each.Mapping.Kind.Keeping != TrashCanKeeping.Never))
                {
                    // One read per companion kind. Ids that are not found are left out, and the
                    // found documents follow the order of ids rather than the order the server
                    // returned them in.
                    var taken = await FindManyAsync(
                        companion.Collection,
                        session,
                        InIds(ids),
                        ct);
                    var byId = taken.ToDictionary(each => each["_id"]);
                    kept.AddRange(ids
                        .Where(byId.ContainsKey)
                        .Select(id => (
                            companion,
                            new TrashCanReference(companion.Kind.Name, companion.Text(id)),
                            byId[id])));
                }
            }

            BsonValue? entryId = null;
            // With nothing kept, entryId stays null and the undo steps delete no entry.
            if (kept.Count > 0)
            {
                var entry = TrashCanEntryDocuments.ToDocument(
                    move,
                    [.. kept.Select(each => new TrashCanEntryDocuments.Kept(each.Record, each.Document))]);
                entryId = entry["_id"];
                await InsertAsync(_entries, session, entry, ct);
            }

            var removed = new List<(KindMapping Mapping, BsonDocument Document)>();
            // kept[0] is the main document, which is deleted last below. Each companion is deleted
            // only while its _id and, where the kind has a version field, the version read above
            // still match.
            foreach (var (companion, _, taken) in kept.Skip(1))
            {
                var removedNow = await DeleteOneAsync(
                    companion.Collection,
                    session,
                    companion.At(
                        taken["_id"],
                        VersionFound(companion, taken)),
                    ct);
                if (removedNow != 0)
                {
                    removed.Add((companion, taken));
                    continue;
                }

                // The companion changed or vanished since it was read. Without a transaction, the
                // companions already deleted are reinserted and the entry is deleted; with one,
                // the abort discards everything.
                await UndoMoveAsync(session, entryId, removed, ct);
                throw new Abort<SaveOutcome>(SaveOutcome.VersionConflict);
            }

            var removedMain = await DeleteOneAsync(
                main.Collection,
                session,
                main.At(
                    mainId,
                    VersionFound(main, document)),
                ct);
            // The main document goes after its companions so that a failure here can still be
            // undone. The second read tells a vanished document (NotFound) from a changed one
            // (VersionConflict).
            if (removedMain == 0)
            {
                await UndoMoveAsync(session, entryId, removed, ct);

                var gone = await FindOneAsync(
                    main.Collection,
                    session,
                    ById(mainId),
                    ct);
                throw new Abort<SaveOutcome>(
                    gone is null ? SaveOutcome.NotFound : SaveOutcome.VersionConflict);
            }

            // Companions that were not copied into the can are removed without a version check:
            // those of a never-kept kind, and all of them when the main kind is never kept.
            foreach (var (companion, ids) in with.Where(each =>
                         each.Mapping.Kind.Keeping == TrashCanKeeping.Never
                         || main.Kind.Keeping == TrashCanKeeping.Never))
            {
                await DeleteManyAsync(
                    companion.Collection,
                    session,
                    InIds(ids),
                    ct);
            }

            return SaveOutcome.Updated;
        }, ct);
    }

    /// <summary>
    /// Entries come back newest first by DeletedAt, with ties broken by _id descending, without
    /// their stored documents, and with stray entries left out.
    /// </summary>
    public async Task<IReadOnlyList<TrashCanEntry>> ListAsync(
        TrashCanQuery query,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await _indexes.GetAsync();

        // Filters combine with AND, so an empty query lists every entry.
        var filter = Builders<BsonDocument>.Filter.Empty;
        if (query.Kind is { } kind)
        {
            filter &= Builders<BsonDocument>.Filter.Eq("Kind", kind);
        }
        // An owner matches on both kind and id, which the BelongsTo index covers in that order.
        if (query.BelongsTo is { } belongsTo)
        {
            filter &= Builders<BsonDocument>.Filter.Eq("BelongsTo.Kind", belongsTo.Kind)
                    & Builders<BsonDocument>.Filter.Eq("BelongsTo.Id", belongsTo.Id);
        }

        return await ListWhereAsync(filter, ct);
    }

    public async Task<IReadOnlyList<TrashCanEntry>> ListDeletedBeforeAsync(
        DateTimeOffset cutoff,
        CancellationToken ct = default)
    {
        await _indexes.GetAsync();

        // Compared in UTC and strictly before: an entry deleted exactly at the cutoff is not
        // returned.
        return await ListWhereAsync(
            Builders<BsonDocument>.Filter.Lt("DeletedAt", cutoff.UtcDateTime),
            ct);
    }

    private async Task<IReadOnlyList<TrashCanEntry>> ListWhereAsync(
        FilterDefinition<BsonDocument> filter,
        CancellationToken ct)
    {
        // The documents themselves are left out: a listing is entries only, the read parses
        // the rest when one is asked for.
        var stored = await _entries
            .Find(filter)
            .Sort(Builders<BsonDocument>.Sort.Descending("DeletedAt").Descending("_id"))
            .Project(Builders<BsonDocument>.Projection.Exclude("Documents.Document"))
            .ToListAsync(ct);

        // One read per kind finds the entries whose main document is back in its collection;
        // only those can be stray, and only those are checked further.
        var living = new HashSet<(string Kind, string Id)>();
        // Entries are grouped by the kind of their main record. For example, five entries over two
        // kinds cost two id-only reads, however many entries each kind has.
        foreach (var group in stored.Select(TrashCanEntryDocuments.ToEntry).GroupBy(entry => entry.Record.Kind))
        {
            // An entry of an unregistered kind never counts as living, so it is always listed.
            if (_registration.KindNamed(group.Key) is not { } kind)
                continue;

            var mapping = Mapping(kind);
            // TryId yields null for an id the kind cannot parse, and OfType drops those; if none
            // remain, the $in filter matches nothing.
            var ids = group
                .Select(entry => mapping.TryId(entry.Record.Id))
                .OfType<BsonValue>()
                .ToList();
            var documents = await mapping.Collection
                .Find(InIds(ids))
                .Project(Builders<BsonDocument>.Projection.Include("_id"))
                .ToListAsync(ct);
            living.UnionWith(documents.Select(document => (group.Key, mapping.Text(document["_id"]))));
        }

        var entries = new List<TrashCanEntry>();
        foreach (var document in stored)
        {
            var entry = TrashCanEntryDocuments.ToEntry(document);
            // The listing lacks the stored documents, so IsStrayAsync gets null and reads the full
            // entry. It can also delete a stray entry that is past the configured age, so a
            // listing may remove entries.
            if (!living.Contains((entry.Record.Kind, entry.Record.Id))
                || !await IsStrayAsync(document["_id"], null, ct))
                entries.Add(entry);
        }

        return entries;
    }

    public async Task<TrashCanEntry?> FindAsync(
        string entryId,
        CancellationToken ct = default)
    {
        // Null for an id that is not an ObjectId, for an unknown id, and for a stray entry.
        var stored = await ReadEntryAsync(entryId, ct);
        return stored is null ? null : TrashCanEntryDocuments.ToEntry(stored);
    }

    /// <summary>
    /// Unlike a listing, this parses every kept document and checks each against whatever now holds
    /// its _id.
    /// </summary>
    public async Task<TrashCanContents?> ReadAsync(
        string entryId,
        CancellationToken ct = default)
    {
        var stored = await ReadEntryAsync(entryId, ct);
        if (stored is null)
            return null;

        var documents = new List<DeletedDocument>();
        foreach (var kept in TrashCanEntryDocuments.Documents(stored))
        {
            // A document of an unregistered kind cannot be parsed, so its raw fields are shown and
            // it is reported as occupying no place.
            if (_registration.KindNamed(kept.Record.Kind) is not { } kind)
            {
                documents.Add(new DeletedDocument(
                    kept.Record,
                    Value: null,
                    "The trash can has no kind '" + kept.Record.Kind + "' registered.",
                    OccupiesPlace: false,
                    KindMapping.FieldsOf(kept.Document, null, true)));
                continue;
            }

            var mapping = Mapping(kind);
            var (value, unreadable) = mapping.Read(kept.Document);
            // Read without a session. OccupiesPlace is true only when a different document now
            // holds the same _id.
            var current = await FindOneAsync(
                                  mapping.Collection,
                                  null,
                                  ById(kept.Document["_id"]),
                                  ct);

            documents.Add(new DeletedDocument(
                kept.Record,
                value,
                unreadable,
                current is not null && !mapping.Same(current, kept.Document),
                mapping.Fields(mapping.Cleaned(kept.Document))));
        }

        return new TrashCanContents(
            TrashCanEntryDocuments.ToEntry(stored),
            documents);
    }

    public async Task<TrashCanRestoreResult> RestoreAsync(
        string entryId,
        CancellationToken ct = default)
    {
        // A malformed id cannot name an entry, so it reports Gone without any write.
        if (!ObjectId.TryParse(entryId, out var id))
            return TrashCanRestoreResult.Gone;

        return await RunAsync(async session =>
        {
            var stored = await FindOneAsync(
                _entries,
                session,
                ById(id),
                ct);
            if (stored is null)
                throw new Abort<TrashCanRestoreResult>(TrashCanRestoreResult.Gone);

            // Only documents whose registered kind keeps MetaData are reinserted. Documents of
            // other keepings or unregistered kinds are not, and are removed along with the entry
            // below.
            var documents = TrashCanEntryDocuments.Documents(stored)
                .Select(kept => (Kept: kept, Kind: _registration.KindNamed(kept.Record.Kind)))
                .Where(each => each.Kind?.Keeping is TrashCanKeeping.MetaData)
                .Select(each => (each.Kept, Mapping: Mapping(each.Kind!)))
                .ToList();
            // The main document was stored first, so reversing the list puts companions back
            // before the main document.
            documents.Reverse();

            var inserted = new List<(KindMapping Mapping, BsonValue Id)>();
            foreach (var (kept, mapping) in documents)
            {
                var documentId = kept.Document["_id"];
                var current = await FindOneAsync(
                    mapping.Collection,
                    session,
                    ById(documentId),
                    ct);
                // A document already at that id counts as restored when it equals the kept copy;
                // any other occupant stops the restore as IdTakenBy that record.
                if (current is not null)
                {
                    if (mapping.Same(current, kept.Document))
                        continue;

                    await UndoRestoreAsync(session, inserted, ct);
                    throw new Abort<TrashCanRestoreResult>(
                        TrashCanRestoreResult.IdTakenBy(kept.Record));
                }

                // The insert can still collide with a write made after the read above.
                try
                {
                    await InsertAsync(
                        mapping.Collection,
                        session,
                        mapping.Cleaned(kept.Document),
                        ct);
                }
                catch (MongoWriteException error)
                    when (error.WriteError.Category is ServerErrorCategory.DuplicateKey)
                {
                    // Only outside a transaction is the occupant read back and, when it is equal,
                    // accepted. Within a transaction the collision is reported as IdTakenBy.
                    var occupant = session is null
                        ? await FindOneAsync(mapping.Collection, session, ById(documentId), ct)
                        : null;
                    if (occupant is not null && mapping.Same(occupant, kept.Document))
                        continue;

                    await UndoRestoreAsync(session, inserted, ct);
                    throw new Abort<TrashCanRestoreResult>(
                        TrashCanRestoreResult.IdTakenBy(kept.Record));
                }

                // Only inserts made here are recorded, so an undo leaves documents that were
                // already back untouched.
                inserted.Add((mapping, documentId));
            }

            var removed = await DeleteOneAsync(
                _entries,
                session,
                ById(id),
                ct);
            // Inside a transaction, an entry removed concurrently turns the whole restore into
            // Gone and discards the inserts. Without one, the documents stay restored and the
            // result is Restored.
            if (removed == 0 && session is not null)
                throw new Abort<TrashCanRestoreResult>(TrashCanRestoreResult.Gone);

            return TrashCanRestoreResult.Restored;
        }, ct);
    }

    /// <summary>
    /// Deletes the entry without reading it; true only when an entry with that ObjectId existed.
    /// </summary>
    public async Task<bool> PurgeAsync(
        string entryId,
        CancellationToken ct = default) =>
        ObjectId.TryParse(entryId, out var id)
        && await _entries.DeleteOneAsync(ById(id), ct) is { DeletedCount: > 0 };

    // --- Internals ---

    private async Task<BsonDocument?> ReadEntryAsync(string entryId, CancellationToken ct)
    {
        if (!ObjectId.TryParse(entryId, out var id))
            return null;

        var stored = await _entries
            .Find(ById(id))
            .FirstOrDefaultAsync(ct);
        // A stray entry is reported as absent, and IsStrayAsync reuses the document just read.
        return stored is not null && await IsStrayAsync(id, stored, ct) ? null : stored;
    }

    /// <summary>An entry is stray when every document it holds is back in its collection,
    /// unchanged. A stray entry is hidden, and removed once it is older than the configured
    /// stray copy age.</summary>
    private async Task<bool> IsStrayAsync(
        BsonValue entryId,
        BsonDocument? full,
        CancellationToken ct)
    {
        full ??= await _entries.Find(ById(entryId)).FirstOrDefaultAsync(ct);
        if (full is null)
            return false;

        var documents = TrashCanEntryDocuments.Documents(full);
        // An entry holding no documents is never stray.
        if (documents.Count == 0)
            return false;

        foreach (var kept in documents)
        {
            // A kind that is no longer registered cannot be compared, so the entry stays visible.
            if (_registration.KindNamed(kept.Record.Kind) is not { } kind)
                return false;

            var mapping = Mapping(kind);
            var current = await FindOneAsync(
                mapping.Collection,
                null,
                ById(kept.Document["_id"]),
                ct);
            if (current is null || !mapping.Same(current, kept.Document))
                return false;
        }

        // Example: with a stray copy age of seven days, a stray entry deleted ten days ago is
        // removed here, while one deleted three days ago is only hidden. True is returned in both
        // cases.
        if (_time.GetUtcNow() - full["DeletedAt"].ToUniversalTime()
            > _options.StrayCopyAge)
            await _entries.DeleteOneAsync(ById(entryId), ct);

        return true;
    }

    /// <summary>
    /// An unregistered record type fails with an exception here instead of returning an outcome.
    /// </summary>
    private TrashCanKind Kind(Type recordType) =>
        _registration.KindOf(recordType)
        ?? throw new InvalidOperationException(
               "The trash can has no kind for " + recordType.Name + ".");

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one mapping per name
    /// is kept and returned.
    /// </summary>
    private KindMapping Mapping(TrashCanKind kind) =>
        _mappings.GetOrAdd(kind.Name, _ => new KindMapping(kind, _database));

    /// <summary>The companion documents a deletion names, by kind, each once and without the
    /// main document.</summary>
    private List<(KindMapping Mapping, List<BsonValue> Ids)> Companions(
        TrashCanDeletion deletion,
        KindMapping main,
        BsonValue mainId)
    {
        var taken = new List<(KindMapping Mapping, List<BsonValue> Ids)>();
        foreach (var (type, ids) in deletion.WithRecords)
        {
            var mapping = Mapping(Kind(type));
            // Ids are parsed by the companion's mapping. The main id is dropped when the companion
            // kind is the main kind, and duplicates collapse: main 7 of kind A with A companions
            // [7, 8, 8] gives [8]. A kind left with no ids is not listed.
            var distinct = ids
                .Select(mapping.Id)
                .Where(each => mapping != main || each != mainId)
                .Distinct()
                .ToList();
            if (distinct.Count > 0)
                taken.Add((mapping, distinct));
        }

        return taken;
    }

    /// <summary>
    /// When the kind has no version field, At gets null in place of a version.
    /// </summary>
    private static long? VersionFound(KindMapping mapping, BsonDocument document) =>
        mapping.VersionElement is null ? null : mapping.VersionOf(document);

    /// <summary>
    /// Undoes a move made without a transaction: it reinserts the companions already deleted, as
    /// they were read, then deletes the entry if one was written.
    /// </summary>
    private async Task UndoMoveAsync(
        IClientSessionHandle? session,
        BsonValue? entryId,
        List<(KindMapping Mapping, BsonDocument Document)> deleted,
        CancellationToken ct)
    {
        if (session is not null)
            return; // the transaction discards the whole write

        foreach (var (mapping, document) in deleted)
            await mapping.Collection.InsertOneAsync(document, cancellationToken: ct);

        if (entryId is not null)
            await _entries.DeleteOneAsync(ById(entryId), ct);
    }

    /// <summary>
    /// Deletes by _id each document this restore inserted; inside a transaction nothing is needed.
    /// </summary>
    private static async Task UndoRestoreAsync(
        IClientSessionHandle? session,
        List<(KindMapping Mapping, BsonValue Id)> inserted,
        CancellationToken ct)
    {
        if (session is not null)
            return;

        foreach (var (mapping, id) in inserted)
            await mapping.Collection.DeleteOneAsync(ById(id), ct);
    }

    /// <summary>Runs a write as a transaction when the connected server takes them, inline
    /// otherwise. A step that has to answer in a way the transaction cannot express (a version
    /// conflict, a missing document) throws the answer; it is read back out of this.</summary>
    private async Task<T> RunAsync<T>(
        Func<IClientSessionHandle?, Task<T>> write,
        CancellationToken ct)
    {
        try
        {
            // Without transactions, the callback runs once, inline, with a null session, and each
            // step then does its own undo.
            if (!await _transactions.GetAsync())
                return await write(null);

            using var session = await _database.Client.StartSessionAsync(cancellationToken: ct);
            // WithTransactionAsync may run the callback again on transient errors, which is why
            // each list a callback fills is created inside it. An Abort thrown in the callback
            // aborts the transaction before it reaches the catch below.
            return await session.WithTransactionAsync(
                (handle, _) => write(handle),
                cancellationToken: ct);
        }
        catch (Abort<T> abort)
        {
            // Abort is generic, so only an answer of this write's own result type is caught here;
            // any other exception propagates.
            return abort.Outcome;
        }
    }

    private async Task<bool> DecideTransactionsAsync()
    {
        // A configured value wins, and the server is not asked.
        if (_options.UseTransactions is { } configured)
            return configured;

        // Ask the server what it is: a replica set reports its set name, a mongos router
        // answers "isdbgrid".
        var hello = await _database.Client
            .GetDatabase("admin")
            .RunCommandAsync<BsonDocument>(new BsonDocument("hello", 1));

        // A standalone server reports neither field, so it runs without transactions.
        return hello.Contains("setName")
            || hello.GetValue("msg", BsonNull.Value) == "isdbgrid";
    }

    /// <summary>
    /// Builds all three entry indexes in one call; the returned true only gives Once&lt;bool&gt;
    /// its value.
    /// </summary>
    private async Task<bool> CreateIndexesAsync()
    {
        await _entries.Indexes.CreateManyAsync(
        [
            new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys.Descending("DeletedAt").Descending("_id"),
                new CreateIndexOptions { Name = NewestIndex }),
            new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys.Ascending("Kind").Descending("DeletedAt").Descending("_id"),
                new CreateIndexOptions { Name = KindIndex }),
            new CreateIndexModel<BsonDocument>(
                Builders<BsonDocument>.IndexKeys
                    .Ascending("BelongsTo.Kind").Ascending("BelongsTo.Id")
                    .Descending("DeletedAt").Descending("_id"),
                new CreateIndexOptions { Name = BelongsToIndex }),
        ]);

        return true;
    }

    // --- Raw collection access ---

    private static Task<BsonDocument?> FindOneAsync(
        IMongoCollection<BsonDocument> collection,
        IClientSessionHandle? session,
        FilterDefinition<BsonDocument> filter,
        CancellationToken ct) =>
        (session is null
            ? collection.Find(filter)
            : collection.Find(session, filter)).FirstOrDefaultAsync(ct);

    private static Task<List<BsonDocument>> FindManyAsync(
        IMongoCollection<BsonDocument> collection,
        IClientSessionHandle? session,
        FilterDefinition<BsonDocument> filter,
        CancellationToken ct) =>
        (session is null
            ? collection.Find(filter)
            : collection.Find(session, filter)).ToListAsync(ct);

    private static Task InsertAsync(
        IMongoCollection<BsonDocument> collection,
        IClientSessionHandle? session,
        BsonDocument document,
        CancellationToken ct) =>
        session is null
            ? collection.InsertOneAsync(document, cancellationToken: ct)
            : collection.InsertOneAsync(session, document, cancellationToken: ct);

    /// <summary>
    /// Returns the count the server reports as deleted, 0 or 1 for these filters, which callers use
    /// to detect a changed or missing document.
    /// </summary>
    private static async Task<long> DeleteOneAsync(
        IMongoCollection<BsonDocument> collection,
        IClientSessionHandle? session,
        FilterDefinition<BsonDocument> filter,
        CancellationToken ct) =>
        (session is null
            ? await collection.DeleteOneAsync(filter, ct)
            : await collection.DeleteOneAsync(session, filter, cancellationToken: ct))
        .DeletedCount;

    private static Task DeleteManyAsync(
        IMongoCollection<BsonDocument> collection,
        IClientSessionHandle? session,
        FilterDefinition<BsonDocument> filter,
        CancellationToken ct) =>
        session is null
            ? collection.DeleteManyAsync(filter, ct)
            : collection.DeleteManyAsync(session, filter, cancellationToken: ct);

    private static FilterDefinition<BsonDocument> ById(BsonValue id) =>
        Builders<BsonDocument>.Filter.Eq("_id", id);

    /// <summary>
    /// An empty id list gives a filter that matches nothing.
    /// </summary>
    private static FilterDefinition<BsonDocument> InIds(IEnumerable<BsonValue> ids) =>
        Builders<BsonDocument>.Filter.In("_id", ids);

    /// <summary>Ends a transactional write early with its answer; only this store throws it.</summary>
    private sealed class Abort<T>(T outcome) : Exception("The trash can's write was abandoned.")
    {
        /// <summary>
        /// The answer RunAsync returns in place of the write's own result.
        /// </summary>
        public T Outcome { get; } = outcome;
    }
}
