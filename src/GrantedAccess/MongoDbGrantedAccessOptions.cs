namespace Misadex.Infrastructure.MongoDb.GrantedAccess;

/// <summary>
/// Where the granted-access collections live. Same database as licenses and
/// people, so one MongoDB setup serves the whole service — the database itself
/// comes from the shared <c>MongoDb</c> section this composes with.
/// </summary>
public sealed class MongoDbGrantedAccessOptions
{
    /// <summary>The one-document-per-person grants collection.</summary>
    public string CollectionName { get; set; } = "AccessGrants";

    /// <summary>The one-document instance settings collection.</summary>
    public string SettingsCollectionName { get; set; } = "AccessGrantSettings";
}
