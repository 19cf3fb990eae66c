/*
 * Maps grants and instance settings to and from MongoDB through AccessGrantDocuments, with the
 * grants and the single settings document kept in two separate collections named by options. Every
 * read, replace and delete matches on _id through ById or SettingsById, so the document mapping
 * and these filters must agree on the id element.
 */
using Misadex.Application.GrantedAccess;
using Misadex.Application.Security;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.GrantedAccess;

/// <summary>
/// One document per person, keyed by the person's identity. A grant replaces
/// the previous one whole — a person has one grant — so save is an upsert of
/// the whole document rather than updates to single fields.
/// </summary>
internal sealed class MongoDbGrantedAccessStore : IGrantedAccessStore
{
    private readonly IMongoCollection<BsonDocument> _grants;
    private readonly IMongoCollection<BsonDocument> _settings;

    public MongoDbGrantedAccessStore(IMongoDatabase database, IOptions<MongoDbGrantedAccessOptions> options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(options);
        _grants = database.GetCollection<BsonDocument>(options.Value.CollectionName);
        _settings = database.GetCollection<BsonDocument>(options.Value.SettingsCollectionName);
    }

    public async Task<AccessGrant?> ReadAsync(UserIdentity person, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(person);
        // _id is unique, so at most one document matches; SingleOrDefaultAsync gives null when
        // none does, and that null is returned as "no grant".
        var document = await _grants.Find(ById(person)).SingleOrDefaultAsync(ct);
        return document is null ? null : AccessGrantDocuments.FromDocument(document);
    }

    public async Task<IReadOnlyList<AccessGrant>> ListAsync(CancellationToken ct = default)
    {
        // The empty filter loads every grant document into memory at once; the settings document
        // lives in its own collection, so it never appears here.
        var documents = await _grants.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct);
        return documents.Select(AccessGrantDocuments.FromDocument).ToList();
    }

    public Task SaveAsync(AccessGrant grant, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(grant);
        // With IsUpsert a first save inserts and later saves overwrite; the new document's _id
        // equals the filter's value, so the replace never tries to change _id.
        return _grants.ReplaceOneAsync(
            ById(grant.Person),
            AccessGrantDocuments.ToDocument(grant),
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public Task RemoveAsync(UserIdentity person, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(person);
        // Removing a person who has no grant matches nothing and completes without error; the
        // delete result is not checked.
        return _grants.DeleteOneAsync(ById(person), ct);
    }

    public async Task<GrantedAccessSettings?> ReadSettingsAsync(CancellationToken ct = default)
    {
        // Returns null until settings have first been saved, rather than a default settings
        // object.
        var document = await _settings.Find(SettingsById).SingleOrDefaultAsync(ct);
        return document is null ? null : AccessGrantDocuments.SettingsFromDocument(document);
    }

    public Task SaveSettingsAsync(GrantedAccessSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return _settings.ReplaceOneAsync(
            SettingsById,
            AccessGrantDocuments.ToDocument(settings),
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    private static FilterDefinition<BsonDocument> SettingsById =>
        Builders<BsonDocument>.Filter.Eq(AccessGrantDocuments.PersonElement, AccessGrantDocuments.SettingsId);

    private static FilterDefinition<BsonDocument> ById(UserIdentity person) =>
        Builders<BsonDocument>.Filter.Eq(AccessGrantDocuments.PersonElement, person.Value);
}
