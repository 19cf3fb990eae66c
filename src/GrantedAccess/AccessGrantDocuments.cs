using Misadex.Application.GrantedAccess;
using Misadex.Application.Security;
using MongoDB.Bson;

namespace Misadex.Infrastructure.MongoDb.GrantedAccess;

/// <summary>
/// The mapping between an <see cref="AccessGrant"/> and its document form. Kept
/// apart from the store so it is testable without a server, and so it is
/// written down once: the field names here are the schema an operator reads in
/// a Mongo shell, and nothing in the running code depends on which string is
/// which beyond this class. The person's id is the document id — there is
/// exactly one grant per person, and the person is the natural key.
/// </summary>
internal static class AccessGrantDocuments
{
    /// <summary>
    /// The person's id goes in _id, so the server's unique _id index is what holds a person to one
    /// grant document.
    /// </summary>
    internal const string PersonElement = "_id";
    internal const string NameElement = "Name";
    internal const string ProfilesElement = "Profiles";
    internal const string ChangedByElement = "ChangedBy";
    internal const string ChangedAtElement = "ChangedAt";
    internal const string ChangedByNameElement = "ChangedByName";

    /// <summary>The single settings document's id.</summary>
    internal const string SettingsId = "settings";

    internal static BsonDocument ToDocument(AccessGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        return new BsonDocument
        {
            { PersonElement, grant.Person.Value },
            { NameElement, grant.Name is null ? BsonNull.Value : new BsonString(grant.Name) },

            // Sorted, so a document reads the same every time it is written
            // and a diff is a diff of meanings rather than of chance.
            { ProfilesElement, new BsonArray(grant.Profiles.Order(StringComparer.Ordinal)) },
            { ChangedByElement, grant.ChangedBy.Value },
            { ChangedAtElement, new BsonDateTime(grant.ChangedAt.UtcDateTime) },

            { ChangedByNameElement, grant.ChangedByName is null ? BsonNull.Value : new BsonString(grant.ChangedByName) }
        };
    }

    /// <summary>The settings member's element name, for the store's filters.</summary>
    internal const string SupersMayGrantSuperElement = "SupersMayGrantSuper";

    internal static BsonDocument ToDocument(GrantedAccessSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new BsonDocument
        {
            { PersonElement, SettingsId },
            { SupersMayGrantSuperElement, settings.SupersMayGrantSuper },
            { ChangedByElement, settings.ChangedBy is not null ? new BsonString(settings.ChangedBy.Value) : BsonNull.Value },
            {
                ChangedAtElement,
                settings.ChangedAt is { } at ? new BsonDateTime(at.UtcDateTime) : BsonNull.Value
            },
            { ChangedByNameElement, settings.ChangedByName is null ? BsonNull.Value : new BsonString(settings.ChangedByName) }
        };
    }

    internal static GrantedAccessSettings SettingsFromDocument(BsonDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Missing elements read as null, so a settings document written without these fields still
        // loads.
        var changedBy = document.GetValue(ChangedByElement, BsonNull.Value);
        var changedAt = document.GetValue(ChangedAtElement, BsonNull.Value);
        var changedByName = document.GetValue(ChangedByNameElement, BsonNull.Value);
        return new GrantedAccessSettings(
            document[SupersMayGrantSuperElement].AsBoolean,
            changedBy.IsBsonNull ? null : new UserIdentity(changedBy.AsString),
            changedAt.IsBsonNull ? null : new DateTimeOffset(changedAt.ToUniversalTime(), TimeSpan.Zero),
            changedByName.IsBsonNull ? null : changedByName.AsString);
    }

    internal static AccessGrant FromDocument(BsonDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Indexed, not GetValue: a grant document must carry Name, even if null, or reading
        // throws; only ChangedByName may be absent.
        var name = document[NameElement];
        var changedByName = document.GetValue(ChangedByNameElement, BsonNull.Value);
        return new AccessGrant(
            new UserIdentity(document[PersonElement].AsString),
            name.IsBsonNull ? null : name.AsString,
            document[ProfilesElement].AsBsonArray.Select(profile => profile.AsString).ToHashSet(
                StringComparer.Ordinal),
            new UserIdentity(document[ChangedByElement].AsString),
            new DateTimeOffset(document[ChangedAtElement].ToUniversalTime(), TimeSpan.Zero),
            changedByName.IsBsonNull ? null : changedByName.AsString);
    }
}
