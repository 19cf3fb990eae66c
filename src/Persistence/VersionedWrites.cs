using Misadex.Application.Persistence;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.Persistence;

/// <summary>
/// The optimistic half of concurrency against a MongoDB collection.
///
/// The write carries the version the caller read, as a filter: it proceeds
/// while the stored version still equals it, and matches nothing once another
/// write got in first. What the write matched decides the outcome; only when
/// it matched nothing is the collection asked whether the document is still
/// there.
///
/// An unacknowledged write has matched nothing just as well as a versioned one
/// has, and turning that into a "conflict" would send the caller to an error
/// made of nothing. So the replace and the delete demand an acknowledged write
/// and throw otherwise.
/// </summary>
public static class VersionedWrites
{
    /// <summary>Inserts a new document, its version forced to the initial one.</summary>
    /// <exception cref="MongoWriteException">A document with the same identity is already there.</exception>
    public static async Task InsertVersionedAsync<TDocument>(this IMongoCollection<TDocument> collection, TDocument document, CancellationToken cancellationToken = default)
        where TDocument : IVersioned
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(document);

        // The caller's version is overwritten, so a document inserted twice starts at 1 both
        // times; a duplicate identity fails in the insert rather than here.
        document.Version = 1L;

        await collection.InsertOneAsync(document, options: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the document found by <paramref name="identity"/> while its
    /// version still is <paramref name="readVersion"/>. On a match the document
    /// carries the next version; otherwise it gets back the version it came with.
    /// </summary>
    public static async Task<SaveOutcome> ReplaceIfVersionAsync<TDocument>(this IMongoCollection<TDocument> collection, System.Linq.Expressions.Expression<Func<TDocument, bool>> identity, TDocument document, long readVersion, CancellationToken cancellationToken = default)
        where TDocument : IVersioned
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(document);

        var given = document.Version;

        // Set before the write because the replacement body must already carry the next version;
        // e.g. read 4, stored 5 on a match.
        document.Version = readVersion + 1L;

        try
        {
            var result = await collection.ReplaceOneAsync(OnVersion(identity, readVersion), document, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Checked before MatchedCount, which an unacknowledged result cannot give.
            Acknowledged(result.IsAcknowledged);

            if (result.MatchedCount == 1L)
            {
                return SaveOutcome.Updated;
            }
        }
        catch
        {
            // Restored before rethrowing so a failed write leaves the caller's object as it was
            // handed in, not holding a version that was never stored.
            document.Version = given;

            throw;
        }

        // Reached when nothing matched: the document keeps the version it came with and only then
        // is the collection asked whether it still exists.
        document.Version = given;

        // Matched nothing but still present means another write moved the version on; absent means
        // there is nothing to save over.
        return await Exists(collection, identity, cancellationToken).ConfigureAwait(false) ? SaveOutcome.VersionConflict : SaveOutcome.NotFound;
    }

    /// <summary>
    /// Deletes the document found by <paramref name="identity"/>, but only while its version still is <paramref name="readVersion"/>.
    /// A document that is already gone counts as deleted.
    /// </summary>
    public static async Task<SaveOutcome> DeleteIfVersionAsync<TDocument>(this IMongoCollection<TDocument> collection, System.Linq.Expressions.Expression<Func<TDocument, bool>> identity, long readVersion, CancellationToken cancellationToken = default)
        where TDocument : IVersioned
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(identity);

        var result = await collection.DeleteOneAsync(OnVersion(identity, readVersion), cancellationToken).ConfigureAwait(false);

        Acknowledged(result.IsAcknowledged);

        if (result.DeletedCount == 1L)
        {
            return SaveOutcome.Updated;
        }

        // Nothing deleted and nothing there counts as done, so deleting twice reports Updated both
        // times; a conflict is reported only while the document remains.
        return await Exists(collection, identity, cancellationToken).ConfigureAwait(false) ? SaveOutcome.VersionConflict : SaveOutcome.Updated;
    }

    /// <returns>The stored version, or <see langword="null"/> when there is nothing under the identity.</returns>
    public static async Task<long?> VersionOfAsync<TDocument>(this IMongoCollection<TDocument> collection, System.Linq.Expressions.Expression<Func<TDocument, bool>> identity, CancellationToken cancellationToken = default)
        where TDocument : IVersioned
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(identity);

        // Asked through the driver's own field definition, rather than writing the
        // field's serialized name down: whatever the document calls it on disk is
        // the same as what the serializer calls it, and that is its name here.
        var field = new ExpressionFieldDefinition<TDocument, long>(document => document.Version);
        // Rendering through the collection's own serializer keeps this name in step with any class
        // map or naming convention applied to Version.
        var fieldName = field.Render(new RenderArgs<TDocument>(collection.DocumentSerializer, collection.Settings.SerializerRegistry)).FieldName;

        var document = await collection.Find(identity)
            .Project(Builders<TDocument>.Projection.Include(fieldName))
            .Limit(1)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (document is null)
        {
            return null;
        }

        // A document without the field reads as version 0, matching what OnVersion accepts for
        // version 0; a non-numeric value throws rather than guessing.
        return document.TryGetValue(fieldName, out var version) ? version.IsNumeric ? version.ToInt64() : throw new InvalidOperationException($"The record's {fieldName} is stored as {version.BsonType}, not as a number.") : 0L;
    }

    private static async Task<bool> Exists<TDocument>(IMongoCollection<TDocument> collection, System.Linq.Expressions.Expression<Func<TDocument, bool>> identity, CancellationToken cancellationToken)
    {
        // Limit 1 stops the count at the first hit, since only presence matters.
        return await collection.CountDocumentsAsync(identity, new CountOptions
        {
            Limit = 1L,
        }, cancellationToken).ConfigureAwait(false) > 0L;
    }

    // Version zero matches a document stored with version zero as well as one
    // stored without a version at all; any other version must match exactly.
    private static FilterDefinition<TDocument> OnVersion<TDocument>(System.Linq.Expressions.Expression<Func<TDocument, bool>> identity, long version)
        where TDocument : IVersioned
    {
        // Documents written before versioning have no field, so reading 0 and writing back must
        // still find them; any version other than 0 needs an exact match.
        FilterDefinition<TDocument> stored = version != 0L
            ? Builders<TDocument>.Filter.Eq(document => document.Version, version)
            : Builders<TDocument>.Filter.Or(
                Builders<TDocument>.Filter.Eq(document => document.Version, 0L),
                Builders<TDocument>.Filter.Exists(document => document.Version, false));

        return Builders<TDocument>.Filter.And(Builders<TDocument>.Filter.Where(identity), stored);
    }

    private static void Acknowledged(bool acknowledged)
    {
        if (!acknowledged)
        {
            throw new InvalidOperationException("A versioned write needs an acknowledged write concern: unacknowledged, there is no answer to tell a save from a conflict.");
        }
    }
}
