using Misadex.Application.People;
using Misadex.Application.Security;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Options;

namespace Misadex.Infrastructure.MongoDb.People;

// Who has been deactivated, one document per person under their stable
// identity. The stored document mirrors Deactivation field by field.

/// <summary>Where MongoDbDeactivationStore keeps the register, by default.</summary>
public sealed class MongoDbDeactivationOptions
{
    /// <summary>Defaults to "Deactivations".</summary>
    public string CollectionName { get; set; } = "Deactivations";
}

internal sealed class MongoDbDeactivationStore : IDeactivationStore
{
    /// <summary>
    /// Using _id for the person lets MongoDB's unique _id index keep at most one document per
    /// person, which is what lets ReadAsync use SingleOrDefaultAsync.
    /// </summary>
    internal const string PersonElement = "_id";

    internal const string NameElement = "Name";

    internal const string DeactivatedByElement = "DeactivatedBy";

    internal const string DeactivatedAtElement = "DeactivatedAt";

    internal const string DeactivatedByNameElement = "DeactivatedByName";

    private readonly IMongoCollection<BsonDocument> _deactivations;

    public MongoDbDeactivationStore(IMongoDatabase database, IOptions<MongoDbDeactivationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(options);

        // The collection name is read once here, so a later change to the options does not affect
        // an existing store.
        _deactivations = database.GetCollection<BsonDocument>(options.Value.CollectionName);
    }

    public async Task<Deactivation?> ReadAsync(UserIdentity person, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(person);

        var document = await _deactivations.Find(ById(person)).SingleOrDefaultAsync(ct);

        return document is null ? null : FromDocument(document);
    }

    public async Task<IReadOnlyList<Deactivation>> ListAsync(CancellationToken ct = default)
    {
        // The empty filter reads the whole collection into memory as one list, with no sort
        // applied.
        var collected = await _deactivations.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct);

        return collected.Select(FromDocument).ToList();
    }

    public Task SaveAsync(Deactivation deactivation, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(deactivation);

        return _deactivations.ReplaceOneAsync(ById(deactivation.Person), ToDocument(deactivation), new ReplaceOptions { IsUpsert = true }, ct);
    }

    public Task RemoveAsync(UserIdentity person, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(person);

        // Removing a person who has no document deletes nothing and does not throw.
        return _deactivations.DeleteOneAsync(ById(person), ct);
    }

    private static BsonDocument ToDocument(Deactivation deactivation)
    {
        // Absent names are written as explicit BSON nulls rather than left out. DeactivatedAt is
        // stored as a BSON date in UTC milliseconds, so 10:00:00.1234 +02:00 is read back as
        // 08:00:00.123 +00:00, the same instant to the millisecond.
        return new BsonDocument
        {
            { PersonElement, deactivation.Person.Value },
            { NameElement, deactivation.Name is null ? BsonNull.Value : new BsonString(deactivation.Name) },
            { DeactivatedByElement, deactivation.DeactivatedBy.Value },
            { DeactivatedAtElement, new BsonDateTime(deactivation.DeactivatedAt.UtcDateTime) },
            { DeactivatedByNameElement, deactivation.DeactivatedByName is null ? BsonNull.Value : new BsonString(deactivation.DeactivatedByName) },
        };
    }

    private static Deactivation FromDocument(BsonDocument document)
    {
        // A BsonNull default makes a missing optional name read like a stored null. The person,
        // DeactivatedBy and DeactivatedAt elements are indexed directly, so a document lacking one
        // of them throws.
        var name = document.GetValue(NameElement, BsonNull.Value);
        var deactivatedByName = document.GetValue(DeactivatedByNameElement, BsonNull.Value);

        return new Deactivation(new UserIdentity(document[PersonElement].AsString), name.IsBsonNull ? null : name.AsString, new UserIdentity(document[DeactivatedByElement].AsString), new DateTimeOffset(document[DeactivatedAtElement].ToUniversalTime(), TimeSpan.Zero), deactivatedByName.IsBsonNull ? null : deactivatedByName.AsString);
    }

    private static FilterDefinition<BsonDocument> ById(UserIdentity person)
    {
        return Builders<BsonDocument>.Filter.Eq(PersonElement, person.Value);
    }
}
