/*
 * Drives the trash-can store against the shared server, with each test on a host that has its own
 * database. Tests seed collections directly through IMongoDatabase and move records into the trash
 * can through ITrashCanStore. They then check the collections and the store's list, read, restore,
 * purge and retention behaviour. The Move helper fills in defaults, so each call names only what
 * its case needs: no expected version, no owner and the fixed moment At.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;
using Misadex.Infrastructure.MongoDb.Persistence;
using Misadex.Infrastructure.MongoDb.TrashCan;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.Tests;

[Collection(nameof(MongoServer))]
public sealed class TrashCanTests(MongoServer server)
{
    /// <summary>
    /// Fixed deletion moment used whenever a move gives none, so DeletedAt can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 5, 6, 7, 8, 9, TimeSpan.Zero);
    /// <summary>
    /// No kind and no owner, so the listing is unfiltered.
    /// </summary>
    private static readonly TrashCanQuery All = new(null, null);

    [Fact]
    public async Task A_record_moved_with_a_companion_is_listed_read_restored_and_purged()
    {
        using var host = server.Host();
        var (trashCan, database) = (host.Services.GetRequiredService<ITrashCanStore>(), host.Services.GetRequiredService<IMongoDatabase>());
        var (folders, pages) = (database.GetCollection<Folder>("Folders"), database.GetCollection<Page>("Pages"));
        await folders.InsertVersionedAsync(new Folder { Id = "f", Name = "Plans" });
        await pages.InsertOneAsync(new Page { Id = "p", Text = "Page one" });
        var owner = new TrashCanReference("Project", "x");

        // Expects version 1, which the versioned insert above gives the folder; page p goes along
        // as a companion in the same entry.
        Assert.Equal(SaveOutcome.Updated, await trashCan.MoveAsync(Move(typeof(Folder), "f", 1, owner, At, (typeof(Page), ["p"]))));

        Assert.Equal(0, await folders.CountDocumentsAsync(FilterDefinition<Folder>.Empty) + await pages.CountDocumentsAsync(FilterDefinition<Page>.Empty));
        var entry = Assert.Single(await trashCan.ListAsync(All));
        Assert.Equal((new TrashCanReference("Folder", "f"), owner, At), (entry.Record, entry.BelongsTo, entry.DeletedAt));
        var contents = await trashCan.ReadAsync(entry.Id);
        Assert.Equal(entry, contents!.Entry);
        // The moved record comes first, then its companions in the order given.
        Assert.Equal(["Folder f", "Page p"], contents.Documents.Select(each => $"{each.Record.Kind} {each.Record.Id}"));
        Assert.Equal("Plans", Assert.IsType<Folder>(contents.Documents[0].Value).Name);
        Assert.False(contents.Documents[0].OccupiesPlace);
        Assert.Contains(new DeletedField("Name", "Plans"), contents.Documents[0].Fields);
        Assert.Contains(new DeletedField("Text", "Page one"), contents.Documents[1].Fields);

        // Restore puts both documents back and drops the entry, so Find gives null and the list is
        // empty.
        Assert.Equal(TrashCanRestoreResult.Restored, await trashCan.RestoreAsync(entry.Id));
        Assert.Equal("Plans", (await folders.Find(each => each.Id == "f").SingleAsync()).Name);
        Assert.Equal("Page one", (await pages.Find(each => each.Id == "p").SingleAsync()).Text);
        Assert.Null(await trashCan.FindAsync(entry.Id));
        Assert.Empty(await trashCan.ListAsync(All));

        await trashCan.MoveAsync(Move(typeof(Folder), "f"));
        var purged = Assert.Single(await trashCan.ListAsync(All)).Id;
        Assert.True(await trashCan.PurgeAsync(purged));
        // A second purge of the same id finds nothing and answers false.
        Assert.False(await trashCan.PurgeAsync(purged));
        Assert.Empty(await trashCan.ListAsync(All));
        // Purging deletes the entry without putting the folder back.
        Assert.Equal(0, await folders.CountDocumentsAsync(FilterDefinition<Folder>.Empty));
    }

    [Fact]
    public async Task A_move_checks_the_version_and_keeps_nothing_of_a_kind_never_kept()
    {
        using var host = server.Host();
        var (trashCan, database) = (host.Services.GetRequiredService<ITrashCanStore>(), host.Services.GetRequiredService<IMongoDatabase>());
        var (folders, drafts) = (database.GetCollection<Folder>("Folders"), database.GetCollection<Draft>("Drafts"));
        await folders.InsertVersionedAsync(new Folder { Id = "f" });
        await drafts.InsertManyAsync([new Draft { Id = "d" }, new Draft { Id = "e" }]);

        // A stored version of 1 against an expected 7 is a conflict, and the folder is left in
        // place.
        Assert.Equal(SaveOutcome.VersionConflict, await trashCan.MoveAsync(Move(typeof(Folder), "f", 7)));
        Assert.Equal(1, await folders.CountDocumentsAsync(FilterDefinition<Folder>.Empty));
        // A missing record answers NotFound and creates no entry.
        Assert.Equal(SaveOutcome.NotFound, await trashCan.MoveAsync(Move(typeof(Folder), "none")));
        Assert.Empty(await trashCan.ListAsync(All));

        // Draft's kind keeps nothing, so d is deleted from its collection yet no entry is listed.
        Assert.Equal(SaveOutcome.Updated, await trashCan.MoveAsync(Move(typeof(Draft), "d")));
        Assert.Empty(await trashCan.ListAsync(All));
        Assert.Equal("e", (await drafts.Find(FilterDefinition<Draft>.Empty).SingleAsync()).Id);

        // A Never-kept kind given as a companion is deleted too but left out of the entry, which
        // holds only the folder.
        Assert.Equal(SaveOutcome.Updated, await trashCan.MoveAsync(Move(typeof(Folder), "f", 1, null, At, (typeof(Draft), ["e"]))));
        var contents = await trashCan.ReadAsync(Assert.Single(await trashCan.ListAsync(All)).Id);
        Assert.Equal("Folder", Assert.Single(contents!.Documents).Record.Kind);
        Assert.Equal(0, await drafts.CountDocumentsAsync(FilterDefinition<Draft>.Empty));
    }

    [Fact]
    public async Task A_restore_stops_on_a_taken_id_answers_gone_and_skips_what_is_back()
    {
        using var host = server.Host();
        var (trashCan, database) = (host.Services.GetRequiredService<ITrashCanStore>(), host.Services.GetRequiredService<IMongoDatabase>());
        // Folders is also opened as raw BSON so the restored document can be compared element for
        // element with what was stored.
        var (folders, pages) = (database.GetCollection<BsonDocument>("Folders"), database.GetCollection<Page>("Pages"));
        await database.GetCollection<Folder>("Folders").InsertVersionedAsync(new Folder { Id = "f", Name = "Plans" });
        await pages.InsertOneAsync(new Page { Id = "p" });
        var stored = await folders.Find(FilterDefinition<BsonDocument>.Empty).SingleAsync();
        // A null version moves the folder without a version check.
        await trashCan.MoveAsync(Move(typeof(Folder), "f", null, null, At, (typeof(Page), ["p"])));
        var entry = Assert.Single(await trashCan.ListAsync(All));

        // Another document takes id f before the restore.
        await folders.InsertOneAsync(new BsonDocument { { "_id", "f" }, { "Version", 1L }, { "Name", "Other" } });
        // The restore stops on the taken id, names the record that blocks it, restores no
        // companion and keeps the entry.
        Assert.Equal(TrashCanRestoreResult.IdTakenBy(entry.Record), await trashCan.RestoreAsync(entry.Id));
        Assert.Equal(0, await pages.CountDocumentsAsync(FilterDefinition<Page>.Empty));
        Assert.NotNull(await trashCan.FindAsync(entry.Id));

        // A well-formed id with no entry and a string that is not an ObjectId both answer Gone.
        Assert.Equal(TrashCanRestoreResult.Gone, await trashCan.RestoreAsync(ObjectId.GenerateNewId().ToString()));
        Assert.Equal(TrashCanRestoreResult.Gone, await trashCan.RestoreAsync("not an id"));

        await folders.DeleteOneAsync(FilterDefinition<BsonDocument>.Empty);
        await folders.InsertOneAsync(stored);
        Assert.Equal(TrashCanRestoreResult.Restored, await trashCan.RestoreAsync(entry.Id));
        // Once the id is free again, the restored folder equals the stored document exactly, and
        // its page is back as well.
        Assert.Equal(stored, await folders.Find(FilterDefinition<BsonDocument>.Empty).SingleAsync());
        Assert.Equal(1, await pages.CountDocumentsAsync(FilterDefinition<Page>.Empty));
    }

    [Fact]
    public async Task Listing_filters_by_kind_and_owner_and_hides_an_entry_whose_documents_are_back()
    {
        using var host = server.Host();
        var (trashCan, database) = (host.Services.GetRequiredService<ITrashCanStore>(), host.Services.GetRequiredService<IMongoDatabase>());
        var folders = database.GetCollection<BsonDocument>("Folders");
        await folders.InsertManyAsync([new BsonDocument("_id", "a"), new BsonDocument("_id", "b")]);
        await database.GetCollection<Page>("Pages").InsertOneAsync(new Page { Id = "p" });
        var (x, y) = (new TrashCanReference("Project", "x"), new TrashCanReference("Project", "y"));
        // Three entries one second apart: a is owned by x, p is owned by y, and b has no owner.
        await trashCan.MoveAsync(Move(typeof(Folder), "a", null, x, At));
        await trashCan.MoveAsync(Move(typeof(Page), "p", null, y, At.AddSeconds(1)));
        await trashCan.MoveAsync(Move(typeof(Folder), "b", null, null, At.AddSeconds(2)));
        // The listing is newest first, so b, moved last, comes first.
        var stray = (await trashCan.ListAsync(All))[0];
        Assert.Equal("b", stray.Record.Id);

        // With b back in Folders, its entry no longer shows in the listing or through FindAsync.
        await folders.InsertOneAsync(new BsonDocument("_id", "b"));

        Assert.Equal(["p", "a"], (await trashCan.ListAsync(All)).Select(each => each.Record.Id));
        Assert.Null(await trashCan.FindAsync(stray.Id));
        // Filtering by kind keeps only a; filtering by owner x or y keeps the one entry each owns.
        Assert.Equal("a", Assert.Single(await trashCan.ListAsync(new TrashCanQuery("Folder", null))).Record.Id);
        Assert.Equal("a", Assert.Single(await trashCan.ListAsync(new TrashCanQuery(null, x))).Record.Id);
        Assert.Equal("p", Assert.Single(await trashCan.ListAsync(new TrashCanQuery(null, y))).Record.Id);
    }

    [Fact]
    public async Task Contents_name_fields_by_member_hide_unknown_elements_show_days_and_report_unreadable_values()
    {
        using var host = server.Host();
        var trashCan = host.Services.GetRequiredService<ITrashCanStore>();
        var key = Guid.NewGuid();
        // Written raw so the document holds what the Account class cannot read: the element legacy
        // has no member, the name sits under n, Day is a date-time at UTC midnight, and Key is a
        // GUID in the C# legacy binary form.
        await host.Services.GetRequiredService<IMongoDatabase>().GetCollection<BsonDocument>("Accounts").InsertOneAsync(new BsonDocument
        {
            { "_id", "a" },
            { "n", "Ada" },
            { "Day", new BsonDateTime(new DateTime(2026, 3, 4, 0, 0, 0, DateTimeKind.Utc)) },
            { "legacy", "secret" },
            { "Key", new BsonBinaryData(key, GuidRepresentation.CSharpLegacy) },
        });
        await trashCan.MoveAsync(Move(typeof(Account), "a"));

        var document = Assert.Single((await trashCan.ReadAsync(Assert.Single(await trashCan.ListAsync(All)).Id))!.Documents);

        // The unknown element makes the document unreadable as an Account, so Value is null and
        // legacy is reported in Unreadable.
        Assert.Null(document.Value);
        Assert.Contains("legacy", document.Unreadable);
        // Fields are named by member, so element n appears as Name.
        Assert.Contains(new DeletedField("Name", "Ada"), document.Fields);
        // The midnight date-time reads back as the same day through DateOnly.
        Assert.Equal(new DateOnly(2026, 3, 4), document.Fields.Single(each => each.Path == "Day").DateOnly);
        // The unknown element is listed with no value and marked hidden.
        Assert.Contains(new DeletedField("legacy", null, Hidden: true), document.Fields);
        // The binary GUID is shown as its usual string form.
        Assert.Contains(new DeletedField("Key", key.ToString()), document.Fields);
    }

    [Fact]
    public async Task Retention_purges_entries_deleted_before_the_horizon_and_keeps_them_without_one()
    {
        // Without a configured horizon, a retention pass purges nothing, not even the entry that
        // is three days old.
        using (var keeping = server.Host())
        {
            var kept = await TwoEntriesAsync(keeping);
            // Runs one retention pass directly from the registered hosted service, without
            // starting the host.
            await keeping.Services.GetServices<IHostedService>().OfType<TrashCanRetentionService>().Single().PurgeExpiredAsync(default);
            Assert.Equal(2, (await kept.ListAsync(All)).Count);
        }

        // With a one-day horizon, the three-day-old entry is due and the new one is not.
        using var host = server.Host(null, ("MongoDb:TrashCan:RetentionHorizon", "1.00:00:00"));
        var trashCan = await TwoEntriesAsync(host);
        await host.StartAsync();
        // Starting the host runs the retention service in the background, so this polls every 100
        // ms, for about ten seconds at most, until one entry is left.
        for (var tries = 0; tries < 100 && (await trashCan.ListAsync(All)).Count > 1; tries++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("new", Assert.Single(await trashCan.ListAsync(All)).Record.Id);
        await host.StopAsync();
    }

    private static async Task<ITrashCanStore> TwoEntriesAsync(IHost host)
    {
        var trashCan = host.Services.GetRequiredService<ITrashCanStore>();
        await host.Services.GetRequiredService<IMongoDatabase>().GetCollection<Folder>("Folders")
            .InsertManyAsync([new Folder { Id = "old" }, new Folder { Id = "new" }]);
        // Uses the current clock rather than At, so the entries are three days old and zero days
        // old whenever the test runs.
        await trashCan.MoveAsync(Move(typeof(Folder), "old", null, null, DateTimeOffset.UtcNow.AddDays(-3)));
        await trashCan.MoveAsync(Move(typeof(Folder), "new", null, null, DateTimeOffset.UtcNow));
        return trashCan;
    }

    /// <summary>
    /// Builds a move from one deletion; each companion is a type with the ids to take along, an
    /// omitted version stays null, and an omitted moment becomes At.
    /// </summary>
    private static TrashCanMove Move(
        Type type,
        string id,
        long? version = null,
        TrashCanReference? belongsTo = null,
        DateTimeOffset? at = null,
        params (Type, IReadOnlyList<string>)[] with) =>
        new(new TrashCanDeletion(type, id, version, with), belongsTo, at ?? At);
}
