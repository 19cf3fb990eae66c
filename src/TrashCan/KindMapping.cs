using System.ComponentModel;
using System.Globalization;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.TrashCan;

/// <summary>
/// Everything one kind of inventory knows about how its members are stored: the collection holding them,
/// how to spell an id typed to that collection, where its version lives, which fields it discarded, and
/// how to turn one of its documents into something that can be shown.
/// </summary>
internal sealed class KindMapping
{
    private readonly BsonMemberMap _idMap;

    /// <exception cref="InvalidOperationException">The kind's stored type has no identifier in its mapping.</exception>
    public KindMapping(TrashCanKind kind, IMongoDatabase database)
    {
        Kind = kind;
        Collection = database.GetCollection<BsonDocument>(kind.StoredIn);
        var classMap = BsonClassMap.LookupClassMap(kind.RecordType);
        _idMap = classMap.IdMemberMap
            ?? throw new InvalidOperationException(
                $"The trash can's kind '{kind.Name}' has no id in its MongoDB mapping.");
        VersionElement = typeof(IVersioned).IsAssignableFrom(kind.RecordType)
            ? classMap.AllMemberMaps.FirstOrDefault(member => member.MemberName == nameof(IVersioned.Version))?.ElementName
            : null;
    }

    /// <summary>The kind.</summary>
    public TrashCanKind Kind { get; }

    /// <summary>The collection holding the kind's members.</summary>
    public IMongoCollection<BsonDocument> Collection { get; }

    /// <summary>
    /// The element the living copy's concurrency stamp is kept under; <see langword="null"/> when its type
    /// carries none.
    /// </summary>
    public string? VersionElement { get; }

    /// <summary>
    /// One of the kind's members' identifiers, spelt the way its type expects — an inventory is one
    /// generic endpoint serving every type, and its consumers learn an id in text and on the wire; the
    /// driver's own serializer for the member turns that back into the member's own value.
    /// </summary>
    /// <exception cref="FormatException">
    /// <paramref name="text"/> is not one. An unrecognised id is the administrator's input failing a
    /// recognised representation, the way an id in a route is, so it deserves the client result rather
    /// than the one an arbitrary driver failure would earn.
    /// </exception>
    /// <exception cref="NotSupportedException">The kind's id cannot be spelt in text by the endpoint yet — as with an entity's id.</exception>
    public BsonValue Id(string text)
    {
        // Nullable ids are parsed as their underlying type; string, Guid and ObjectId are parsed
        // directly, and any other type goes through its TypeDescriptor converter, read with the
        // invariant culture.
        object? identifier = (Nullable.GetUnderlyingType(_idMap.MemberType) ?? _idMap.MemberType) switch
        {
            var type when type == typeof(string) => text,
            var type when type == typeof(Guid) => Guid.Parse(text, CultureInfo.InvariantCulture),
            var type when type == typeof(ObjectId) => ObjectId.Parse(text),
            var type => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)
                ?? throw new FormatException($"'{text}' is not an id of a {Kind.Name}."),
        };
        // The id is written as the single element "v" of a scratch document, so the member's own
        // serializer produces the exact BSON the collection stores, including its Guid
        // representation or custom form, and "v" is read back out.
        var document = new BsonDocument();
        using (var writer = new BsonDocumentWriter(document))
        {
            writer.WriteStartDocument();
            writer.WriteName("v");
            // The null-forgiving operator covers the converter branch; a null result from it has
            // already thrown FormatException above.
            _idMap.GetSerializer().Serialize(BsonSerializationContext.CreateRoot(writer), identifier!);
            writer.WriteEndDocument();
        }
        return document["v"];
    }

    /// <inheritdoc cref="Id"/>
    /// <remarks>
    /// For answering a question rather than acting on it: a "does it exist" that could not represent the
    /// id answers no — the one it asks the driver and finds nothing would — where throwing would answer
    /// an existence question with an error.
    /// </remarks>
    public BsonValue? TryId(string text)
    {
        try
        {
            return Id(text);
        }
        catch (Exception failure) when (failure is FormatException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// One of the kind's stored identifiers as text, read back through the member's own serializer; the
    /// stored value's own text when it cannot be read that way.
    /// </summary>
    public string Text(BsonValue id)
    {
        try
        {
            using (var reader = new BsonDocumentReader(new BsonDocument("v", id)))
            {
                reader.ReadStartDocument();
                reader.ReadName();
                // Reading the id back through the member serializer turns, for example, a stored
                // binary Guid into its Guid text rather than the BSON rendering of the bytes.
                return Convert.ToString(_idMap.GetSerializer().Deserialize(BsonDeserializationContext.CreateRoot(reader)), CultureInfo.InvariantCulture)
                    ?? id.ToString();
            }
        }
        catch (FormatException)
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// The incarnation number a stored member is current to — zero when its type carries none, or the
    /// number is absent, which a document written before the number existed is.
    /// </summary>
    public long VersionOf(BsonDocument stored)
        => VersionElement is not null && stored.TryGetValue(VersionElement, out var version) && version.IsNumeric
            ? version.ToInt64()
            : 0;

    /// <summary>
    /// The member a given id and incarnation number name — its stamp included, when the kind has one, so
    /// that a report which races an administrator's own edit cannot annotate the value he is looking at
    /// with the one he has replaced.
    /// </summary>
    public FilterDefinition<BsonDocument> At(BsonValue id, long? version)
    {
        var filter = Builders<BsonDocument>.Filter.Eq("_id", id);
        // A null version leaves the version unchecked. Version zero also matches a document
        // without the element, because VersionOf reads a missing element as zero; without the
        // Exists branch, a document written before versions were stored could never be matched.
        return VersionElement is not null && version is { } expected
            ? filter & (expected == 0
                ? Builders<BsonDocument>.Filter.Eq(VersionElement, expected) | Builders<BsonDocument>.Filter.Exists(VersionElement, false)
                : Builders<BsonDocument>.Filter.Eq(VersionElement, expected))
            : filter;
    }

    /// <summary>
    /// A copy of the stored value without the fields the kind has discarded, so a record names none of them.
    /// </summary>
    public BsonDocument Cleaned(BsonDocument stored) => Cleaned(Kind, stored);

    /// <inheritdoc cref="Cleaned(BsonDocument)"/>
    public static BsonDocument Cleaned(TrashCanKind? kind, BsonDocument stored)
    {
        // The stored document is deep-cloned so that removing dropped fields never changes the
        // caller's document.
        var document = stored.DeepClone().AsBsonDocument;
        foreach (var discarded in kind?.DroppedFields ?? [])
        {
            document.Remove(discarded);
        }
        return document;
    }

    /// <summary>Whether the living copy of a member is exactly the stored value — the test for exactness in destroying it.</summary>
    public bool Same(BsonDocument living, BsonDocument stored)
        => living.Equals(stored) || living.Equals(Cleaned(stored));

    /// <summary>
    /// The stored value as the kind's member type, with any construction failure — not only a driver
    /// exception — turned into the reason the stored form could not be used, so the record can still show
    /// the stored value alongside the reason.
    /// </summary>
    public (object? Value, string? Unreadable) Read(BsonDocument stored)
    {
        try
        {
            return (BsonSerializer.Deserialize(Cleaned(stored), Kind.RecordType), null);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return (null, failure.Message);
        }
    }

    /// <inheritdoc cref="FieldsOf(BsonDocument, Type, bool)"/>
    public IReadOnlyList<DeletedField> Fields(BsonDocument stored) => FieldsOf(stored, Kind.RecordType, Kind.SecretMembers.Count > 0);

    /// <summary>
    /// The stored values as the fields a living type has them as (see <see cref="TrashCanLeaf.Path"/>) —
    /// none of a value's own knowledge of itself: the living type's, which the administrator is recording a
    /// decision about; the stored value's is a client's to display or redact with.
    /// </summary>
    public static IReadOnlyList<DeletedField> FieldsOf(BsonDocument stored, Type type, bool hideUnnamed)
    {
        var fields = new List<DeletedField>();
        Walk(stored, type, "", hideUnnamed, fields);
        return fields;
    }

    private static void Walk(BsonDocument document, Type? declared, string prefix, bool hideUnnamed, List<DeletedField> fields)
    {
        // A "_t" discriminator narrows the declared type to the concrete subtype, so subclass
        // members are matched to their own member maps.
        var type = ActualType(declared, document);
        // A dictionary is a document whose elements are named for its keys: its value's type says what every
        // element's value is, and the names say nothing either way.
        if (DictionaryValueOf(type) is { } valueType)
        {
            foreach (var element in document)
            {
                Value(element.Value, valueType, prefix + element.Name, hideUnnamed, fields);
            }
            return;
        }
        var members = ClassMapOf(type);
        foreach (var element in document)
        {
            if (element.Name == "_t")
            {
                continue; // the type discriminator — the hierarchy's own naming, not the stored type's members
            }
            var member = members?.AllMemberMaps.FirstOrDefault(each => each.ElementName == element.Name);
            // When nothing is hidden, an element that does not match any member map keeps its raw
            // element name as the path.
            if (member is null && hideUnnamed)
            {
                // Not one the living type knows: it is listed by its element name, hidden, without its value.
                fields.Add(new DeletedField(prefix + element.Name, null, true, null, null));
                continue;
            }
            // The path uses the member's name rather than its stored element name, so fields read
            // as the living type names them.
            Value(element.Value, member?.MemberType, prefix + (member?.MemberName ?? element.Name), hideUnnamed, fields);
        }
    }

    private static void Value(BsonValue value, Type? type, string path, bool hideUnnamed, List<DeletedField> fields)
    {
        switch (value)
        {
            case BsonDocument sub:
                // Nested documents extend the path with a dot, and array items use [index]. For
                // example, a member Address holding a City field gives "Address.City", and the
                // second tag gives "Tags[1]".
                Walk(sub, type, path + ".", hideUnnamed, fields);
                break;
            case BsonArray { Count: 0 }:
                fields.Add(new(path)); // an empty array — carrying no value of its own
                break;
            case BsonArray array:
                {
                    var item = ItemTypeOf(type);
                    for (var index = 0; index < array.Count; index++)
                    {
                        Value(array[index], item, $"{path}[{index}]", hideUnnamed, fields);
                    }
                    break;
                }
            // A timestamp stored for a member declared as a day is shown as that day.
            case BsonDateTime day when IsDay(type):
                // The timestamp is taken as UTC before being cut to the day, so the day shown does
                // not shift with the server's time zone.
                fields.Add(new(path, Written(value), DateOnly: DateOnly.FromDateTime(day.ToUniversalTime())));
                break;
            // A BsonDateTime outside the range DateTime can hold fails IsValidDateTime and falls
            // through to the text-only default case.
            case BsonDateTime written when written.IsValidDateTime:
                fields.Add(new(path, Written(value), When: new DateTimeOffset(written.ToUniversalTime(), TimeSpan.Zero)));
                break;
            default: // scalars, and a timestamp the clock cannot represent — shown as its text
                fields.Add(new(path, Written(value)));
                break;
        }
    }

    /// <summary>Whether the declared type is a day's — directly, or behind <see langword="null"/>.</summary>
    private static bool IsDay(Type? type) => (Nullable.GetUnderlyingType(type ?? typeof(object)) ?? type) == typeof(DateOnly);

    /// <summary>A plain value, as its text — the form the administrator recalls it in.</summary>
    private static string? Written(BsonValue value) => value switch
    {
        BsonNull => null,
        BsonString text => text.Value,
        BsonDateTime instant => instant.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        BsonBoolean flag => flag.Value ? "true" : "false",
        BsonBinaryData { SubType: BsonBinarySubType.UuidStandard } id => id.ToGuid().ToString(),
        BsonBinaryData { SubType: BsonBinarySubType.UuidLegacy } id => id.ToGuid(GuidRepresentation.CSharpLegacy).ToString(),
        BsonBinaryData bytes => Convert.ToBase64String(bytes.Bytes),
        _ => BsonTypeMapper.MapToDotNetValue(value) is IConvertible convertible and not BsonValue
            ? convertible.ToString(CultureInfo.InvariantCulture)
            : value.ToString(),
    };

    private static Type? ActualType(Type? declared, BsonDocument document)
    {
        if (!document.TryGetValue("_t", out var tag))
        {
            return declared;
        }
        try
        {
            // A discriminator that no registered type maps to falls back to the declared type, so
            // the walk still lists fields by element name.
            return BsonSerializer.LookupActualType(declared ?? typeof(object), tag);
        }
        catch (Exception failure) when (failure is BsonSerializationException or ArgumentException)
        {
            return declared;
        }
    }

    private static BsonClassMap? ClassMapOf(Type? type)
    {
        // Scalars, enums, strings, object, collections and raw BSON values have no class map; for
        // a collection the caller uses its item or dictionary value type instead.
        if (type is null || type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(object)
            || typeof(System.Collections.IEnumerable).IsAssignableFrom(type) || typeof(BsonValue).IsAssignableFrom(type))
        {
            return null;
        }
        try
        {
            return BsonClassMap.LookupClassMap(type);
        }
        catch (Exception failure) when (failure is ArgumentException or BsonSerializationException)
        {
            return null; // no mapping
        }
    }

    private static Type? DictionaryValueOf(Type? type)
    {
        // The type itself is checked alongside its interfaces, because a declared IDictionary<,>
        // does not list itself among its own interfaces.
        if (type?.GetInterfaces().Append(type)
            .FirstOrDefault(each => each.IsGenericType && each.GetGenericTypeDefinition() is var definition
                && (definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>))) is not { } dictionary)
        {
            return null;
        }
        return dictionary.GetGenericArguments()[1];
    }

    /// <summary>
    /// Arrays use their element type; any other type uses the first IEnumerable&lt;T&gt; it
    /// implements. Because string implements IEnumerable&lt;char&gt;, an array declared as string
    /// would report char items.
    /// </summary>
    private static Type? ItemTypeOf(Type? type)
        => type?.IsArray == true
            ? type.GetElementType()
            : type?.GetInterfaces().Append(type)
                .FirstOrDefault(each => each.IsGenericType && each.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
}
