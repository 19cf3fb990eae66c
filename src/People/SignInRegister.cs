/*
 * Records sign-ins in a MongoDB collection with one BSON document per identity, keyed by its value
 * in _id. RecordAsync is a single upsert update rather than a replace, so a field it does not set
 * stays as stored; on an existing document, that field is FirstSeen. ListAsync and ReadAsync map
 * stored documents back through FromDocument, which turns both dates into UTC offsets.
 */
using Misadex.Application.People;
using Misadex.Application.Security;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Options;

namespace Misadex.Infrastructure.MongoDb.People;

// Who has signed in, and when first and last. One document per person, under
// their stable identity.

/// <summary>Where MongoDbSignInRegister keeps its register, by default.</summary>
public sealed class MongoDbSignInRegisterOptions
{
    /// <summary>Defaults to "SignInRegister".</summary>
    public string CollectionName { get; set; } = "SignInRegister";
}

internal sealed class MongoDbSignInRegister : ISignInRegister
{
    internal const string IdentityElement = "_id";

    internal const string NameElement = "Name";

    internal const string UserNameElement = "UserName";

    internal const string FirstSeenElement = "FirstSeen";

    internal const string LastSeenElement = "LastSeen";

    private readonly IMongoCollection<BsonDocument> _people;

    public MongoDbSignInRegister(IMongoDatabase database, IOptions<MongoDbSignInRegisterOptions> options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(options);

        _people = database.GetCollection<BsonDocument>(options.Value.CollectionName);
    }

    /// <summary>
    /// LastSeen is set to at unconditionally, so recording a sign-in at 09:00 after one at 10:00
    /// leaves LastSeen at 09:00. A null Name or UserName overwrites a stored one with a BSON null.
    /// Both dates are kept as BSON dates in UTC milliseconds.
    /// </summary>
    public async Task RecordAsync(SignIn signIn, DateTimeOffset at, CancellationToken ct = default)
    {
        // Name and UserName follow the latest sign-in; the first-seen date is
        // only set when the person is recorded for the first time.
        await _people.UpdateOneAsync(
            ById(signIn.Identity),
            Builders<BsonDocument>.Update
                .SetOnInsert(IdentityElement, signIn.Identity.Value)
                .SetOnInsert(FirstSeenElement, new BsonDateTime(at.UtcDateTime))
                .Set(LastSeenElement, new BsonDateTime(at.UtcDateTime))
                .Set(NameElement, signIn.Name is null ? (BsonValue)BsonNull.Value : new BsonString(signIn.Name))
                .Set(UserNameElement, signIn.UserName is null ? (BsonValue)BsonNull.Value : new BsonString(signIn.UserName)),
            new UpdateOptions { IsUpsert = true },
            ct);
    }

    public async Task<IReadOnlyList<RegisteredPerson>> ListAsync(CancellationToken ct = default)
    {
        // The whole register is read into one list, with no filter and no sort.
        var collected = await _people.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct);

        return collected.Select(FromDocument).ToList();
    }

    public async Task<RegisteredPerson?> ReadAsync(UserIdentity identity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // _id is unique, so at most one document matches, and SingleOrDefaultAsync returns it or
        // null.
        var document = await _people.Find(ById(identity)).SingleOrDefaultAsync(ct);

        return document is null ? null : FromDocument(document);
    }

    private static RegisteredPerson FromDocument(BsonDocument document)
    {
        var name = document.GetValue(NameElement, BsonNull.Value);
        var userName = document.GetValue(UserNameElement, BsonNull.Value);

        // FirstSeen and LastSeen are indexed directly and required here. Any document written by
        // RecordAsync has both, because its first insert sets them together.
        return new RegisteredPerson(new UserIdentity(document[IdentityElement].AsString), name.IsBsonNull ? null : name.AsString, userName.IsBsonNull ? null : userName.AsString, new DateTimeOffset(document[FirstSeenElement].ToUniversalTime(), TimeSpan.Zero), new DateTimeOffset(document[LastSeenElement].ToUniversalTime(), TimeSpan.Zero));
    }

    private static FilterDefinition<BsonDocument> ById(UserIdentity identity)
    {
        return Builders<BsonDocument>.Filter.Eq(IdentityElement, identity.Value);
    }
}
