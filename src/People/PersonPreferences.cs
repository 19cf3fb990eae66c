/*
 * Keeps each person's preferences in a MongoDB collection as one BSON document keyed by the
 * identity value in _id. ReadAsync returns null when no document exists. SaveAsync replaces the
 * whole document with upsert, so every save writes all fields, and a null Language or ColourMode
 * clears an earlier pick. Nullable text goes through the two Text overloads: one writes null as a
 * BSON null, and the other reads a missing or null element back as null.
 */
using Misadex.Application.People;
using Misadex.Application.Security;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Options;

namespace Misadex.Infrastructure.MongoDb.People;

// What a person picked for how the service answers them. One document per
// person, under their stable identity.

/// <summary>Where MongoDbPersonPreferencesStore keeps the picks, by default.</summary>
public sealed class MongoDbPersonPreferencesOptions
{
    /// <summary>Defaults to "PersonPreferences".</summary>
    public string CollectionName { get; set; } = "PersonPreferences";
}

internal sealed class MongoDbPersonPreferencesStore : IPersonPreferencesStore
{
    /// <summary>
    /// As the _id, the identity is covered by MongoDB's unique index, so there is never more than
    /// one document per person for SingleOrDefaultAsync in ReadAsync to find.
    /// </summary>
    internal const string PersonElement = "_id";

    internal const string LanguageElement = "Language";

    internal const string ColourModeElement = "ColourMode";

    internal const string ChangedByElement = "ChangedBy";

    internal const string ChangedAtElement = "ChangedAt";

    internal const string ChangedByNameElement = "ChangedByName";

    private readonly IMongoCollection<BsonDocument> _preferences;

    public MongoDbPersonPreferencesStore(IMongoDatabase database, IOptions<MongoDbPersonPreferencesOptions> options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(options);

        _preferences = database.GetCollection<BsonDocument>(options.Value.CollectionName);
    }

    public async Task<PersonPreferences?> ReadAsync(UserIdentity person, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(person);

        var document = await _preferences.Find(ById(person)).SingleOrDefaultAsync(ct);

        return document is null ? null : FromDocument(document);
    }

    public Task SaveAsync(PersonPreferences preferences, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        // The filter and the new document carry the same identity, so on upsert the inserted
        // document's _id equals the one searched for. ChangedAt loses its offset and anything
        // below a millisecond on the way in.
        return _preferences.ReplaceOneAsync(ById(preferences.Person), new BsonDocument
        {
            { PersonElement, preferences.Person.Value },
            { LanguageElement, Text(preferences.Language) },
            { ColourModeElement, Text(preferences.ColourMode) },
            { ChangedByElement, preferences.ChangedBy.Value },
            { ChangedAtElement, new BsonDateTime(preferences.ChangedAt.UtcDateTime) },
            { ChangedByNameElement, Text(preferences.ChangedByName) },
        }, new ReplaceOptions { IsUpsert = true }, ct);
    }

    private static BsonValue Text(string? value)
    {
        return value is null ? BsonNull.Value : new BsonString(value);
    }

    private static string? Text(BsonDocument document, string element)
    {
        var value = document.GetValue(element, BsonNull.Value);

        return value is null || value.IsBsonNull ? null : value.AsString;
    }

    private static PersonPreferences FromDocument(BsonDocument document)
    {
        // The person, ChangedBy and ChangedAt elements must be present. ChangedAt comes back with
        // offset zero, so a save at 12:00 +01:00 reads as 11:00 +00:00.
        return new PersonPreferences(new UserIdentity(document[PersonElement].AsString), Text(document, LanguageElement), Text(document, ColourModeElement), new UserIdentity(document[ChangedByElement].AsString), new DateTimeOffset(document[ChangedAtElement].ToUniversalTime(), TimeSpan.Zero), Text(document, ChangedByNameElement));
    }

    private static FilterDefinition<BsonDocument> ById(UserIdentity person)
    {
        return Builders<BsonDocument>.Filter.Eq(PersonElement, person.Value);
    }
}
