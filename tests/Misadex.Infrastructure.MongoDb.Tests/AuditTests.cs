using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Audit;
using Misadex.Infrastructure.MongoDb.Audit;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.Tests;

[Collection(nameof(MongoServer))]
public sealed class AuditTests(MongoServer server)
{
    [Fact]
    public async Task A_writes_details_round_trip_for_every_kind()
    {
        using var host = server.Host();
        var collection = host.Services.GetRequiredService<IMongoDatabase>().GetCollection<BsonDocument>("AuditDetails");
        // One detail per kind, with Before or After null on several and one marked secret, so the
        // round trip also covers missing values.
        List<AuditDetail> details =
        [
            new("Name", null, new AuditValue(AuditValueKind.Text, "Ada"), false),
            new("Count", new AuditValue(AuditValueKind.Number, 1.50m), new AuditValue(AuditValueKind.Number, -2m), false),
            new("Active", new AuditValue(AuditValueKind.Flag, true), null, true),
            new("Born", new AuditValue(AuditValueKind.Date, new DateOnly(1815, 12, 10)), null, false),
            new("Opens", new AuditValue(AuditValueKind.Time, new TimeOnly(9, 30, 15, 250)), null, false),
            new("Seen", new AuditValue(AuditValueKind.Instant, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2))), null, false),
            new("Lasts", new AuditValue(AuditValueKind.Duration, TimeSpan.FromMinutes(90.5)), null, false),
            new("Address", null, new AuditValue(AuditValueKind.Members, new List<AuditValue>
            {
                new(AuditValueKind.Text, "Main St"),
                new(AuditValueKind.Members, new List<AuditValue> { new(AuditValueKind.Flag, false) }),
            }), false),
        ];

        // SingleAsync expects this to be the only document in AuditDetails when it reads.
        await collection.InsertOneAsync(AuditDetailsDocuments.ToDocument(Guid.NewGuid(), new AuditSubject("Person", null), DateTimeOffset.UtcNow, details));
        var read = AuditDetailsDocuments.FromDocument(await collection.Find(FilterDefinition<BsonDocument>.Empty).SingleAsync());

        Assert.Equal(details.Count, read.Count);
        // Zip pairs the details by position, so their order is checked as well as their count.
        foreach (var (expected, actual) in details.Zip(read))
        {
            Assert.Equal((expected.Member, expected.Secret), (actual.Member, actual.Secret));
            Same(expected.Before, actual.Before);
            Same(expected.After, actual.After);
        }
    }

    [Fact]
    public async Task The_indexes_are_made_at_start()
    {
        using var host = server.Host();
        await host.StartAsync();
        var database = host.Services.GetRequiredService<IMongoDatabase>();

        // Names from both collections are merged, _id_ dropped and the rest sorted ordinally, so
        // the expected list is in ordinal order rather than grouped per collection.
        Assert.Equal(
            ["AuditDetails_OccurredAt", "AuditDetails_Subject", "Audit_OccurredAt_desc"],
            (await IndexNamesAsync(database, "Audit")).Concat(await IndexNamesAsync(database, "AuditDetails")).Where(name => name != "_id_").Order(StringComparer.Ordinal));
        await host.StopAsync();
    }

    [Fact]
    public async Task A_server_out_of_reach_is_logged_and_the_host_starts()
    {
        var logged = new Logged();
        // A loopback port from MongoServer.FreePort with a 300 ms server-selection timeout, so the
        // connection fails quickly rather than after the driver's default wait.
        using var host = server.Host(logged, ("MongoDb:ConnectionString", $"mongodb://127.0.0.1:{MongoServer.FreePort()}/?serverSelectionTimeoutMS=300"));

        await host.StartAsync();

        // StartAsync has returned, so the index service did not rethrow; this checks the error it
        // logged.
        Assert.Contains(logged.Errors, error => error.StartsWith("The audit trail's indexes could not be made."));
        await host.StopAsync();
    }

    private static async Task<List<string>> IndexNamesAsync(IMongoDatabase database, string collection) =>
        (await (await database.GetCollection<BsonDocument>(collection).Indexes.ListAsync()).ToListAsync())
            .Select(index => index["name"].AsString).ToList();

    /// <summary>
    /// A Members value holds a list, and AuditValue's record equality compares Value by reference,
    /// so lists are compared member by member and recursively; every other kind is compared by
    /// record equality.
    /// </summary>
    private static void Same(AuditValue? expected, AuditValue? actual)
    {
        if (expected?.Value is IReadOnlyList<AuditValue> members)
        {
            Assert.Equal(expected.Kind, actual?.Kind);
            var read = Assert.IsAssignableFrom<IReadOnlyList<AuditValue>>(actual!.Value);
            Assert.Equal(members.Count, read.Count);
            foreach (var (each, back) in members.Zip(read))
            {
                Same(each, back);
            }

            return;
        }

        Assert.Equal(expected, actual);
    }
}
