using Misadex.Application.TrashCan;
using MongoDB.Bson;

namespace Misadex.Infrastructure.MongoDb.TrashCan;

/// <summary>
/// The mapping between a trash-can entry and its document in the trash can's own collection. The
/// entry's record is the first document it keeps; each kept document is stored whole, under its
/// reference, in the order given.
/// </summary>
internal static class TrashCanEntryDocuments
{
    internal const string KindElement = "Kind";
    internal const string IdElement = "Id";
    internal const string BelongsToElement = "BelongsTo";
    internal const string DeletedAtElement = "DeletedAt";
    internal const string DocumentsElement = "Documents";
    internal const string DocumentElement = "Document";

    /// <summary>One document an entry keeps, under its reference.</summary>
    internal sealed record Kept(TrashCanReference Record, BsonDocument Document);

    internal static BsonDocument ToDocument(TrashCanMove move, Kept[] kept)
    {
        ArgumentNullException.ThrowIfNull(move);
        return new BsonDocument
        {
            { "_id", ObjectId.GenerateNewId() },
            { KindElement, kept[0].Record.Kind },
            { BelongsToElement, move.BelongsTo is null ? BsonNull.Value : Reference(move.BelongsTo) },
            { DeletedAtElement, new BsonDateTime(move.DeletedAt.UtcDateTime) },
            { DocumentsElement, new BsonArray(kept.Select(each => Reference(each.Record).Add(DocumentElement, each.Document))) },
        };
    }

    internal static IReadOnlyList<Kept> Documents(BsonDocument entry) =>
        entry[DocumentsElement].AsBsonArray
            .Select(each => new Kept(ReferenceFrom(each), each[DocumentElement].AsBsonDocument))
            .ToList();

    /// <summary>The entry, from a whole document or a listing's, whose kept documents are left out.</summary>
    internal static TrashCanEntry ToEntry(BsonDocument entry)
    {
        var belongsTo = entry.GetValue(BelongsToElement, BsonNull.Value);
        return new TrashCanEntry(
            entry["_id"].AsObjectId.ToString(),
            ReferenceFrom(entry[DocumentsElement][0]),
            belongsTo.IsBsonNull ? null : ReferenceFrom(belongsTo),
            new DateTimeOffset(entry[DeletedAtElement].ToUniversalTime(), TimeSpan.Zero));
    }

    private static BsonDocument Reference(TrashCanReference reference) =>
        new() { { KindElement, reference.Kind }, { IdElement, reference.Id } };

    private static TrashCanReference ReferenceFrom(BsonValue reference) =>
        new(reference[KindElement].AsString, reference[IdElement].AsString);
}
