namespace Misadex.Infrastructure.MongoDb.Audit;

/// <summary>
/// Where the audit trail lives; the database comes from the shared <c>MongoDb</c> section this
/// composes with.
/// </summary>
public sealed class MongoDbAuditOptions
{
    /// <summary>The audit records.</summary>
    public string CollectionName { get; set; } = "Audit";

    /// <summary>One document per write, with what it changed.</summary>
    public string DetailsCollectionName { get; set; } = "AuditDetails";
}
