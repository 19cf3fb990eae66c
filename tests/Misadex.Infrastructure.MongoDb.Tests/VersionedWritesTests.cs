/*
 * Tests the versioned write extensions on a MongoDB collection of Folder records. Insert sets the
 * version to 1, replace and delete succeed only on the version read, a replace raises the version
 * on both the stored document and the caller's object, and stale, missing, pre-versioning and
 * duplicate writes end in the SaveOutcome or exception shown.
 */
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.Persistence;
using Misadex.Infrastructure.MongoDb.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb.Tests;

[Collection(nameof(MongoServer))]
public sealed class VersionedWritesTests(MongoServer server)
{
    [Fact]
    public async Task Insert_replace_and_delete_on_the_version_read()
    {
        using var host = server.Host();
        var folders = host.Services.GetRequiredService<IMongoDatabase>().GetCollection<Folder>("Folders");
        // Version 9 is not kept: the insert stores version 1 and sets it on the object.
        var folder = new Folder { Id = "f", Version = 9, Name = "Before" };

        await folders.InsertVersionedAsync(folder);
        Assert.Equal(1, folder.Version);
        Assert.Equal(1, await folders.VersionOfAsync(each => each.Id == "f"));

        folder.Name = "After";
        // Replacing at version 1 stores version 2 and writes 2 back to the object.
        Assert.Equal(SaveOutcome.Updated, await folders.ReplaceIfVersionAsync(each => each.Id == "f", folder, 1));
        Assert.Equal(2, folder.Version);
        var stored = await folders.Find(each => each.Id == "f").SingleAsync();
        Assert.Equal((2L, "After"), (stored.Version, stored.Name));

        Assert.Equal(SaveOutcome.Updated, await folders.DeleteIfVersionAsync(each => each.Id == "f", 2));
        Assert.Null(await folders.VersionOfAsync(each => each.Id == "f"));
    }

    [Fact]
    public async Task Stale_missing_unversioned_and_duplicate_writes()
    {
        using var host = server.Host();
        var database = host.Services.GetRequiredService<IMongoDatabase>();
        var folders = database.GetCollection<Folder>("Folders");
        var folder = new Folder { Id = "f", Name = "Kept" };
        await folders.InsertVersionedAsync(folder);

        // A stale version is a conflict, and the caller's object keeps the version it came with.
        folder.Version = 5;
        Assert.Equal(SaveOutcome.VersionConflict, await folders.ReplaceIfVersionAsync(each => each.Id == "f", folder, 4));
        Assert.Equal(5, folder.Version);
        Assert.Equal(SaveOutcome.VersionConflict, await folders.DeleteIfVersionAsync(each => each.Id == "f", 4));
        Assert.Equal(1, await folders.VersionOfAsync(each => each.Id == "f"));

        Assert.Equal(SaveOutcome.NotFound, await folders.ReplaceIfVersionAsync(each => each.Id == "none", new Folder { Id = "none" }, 1));
        // Deleting a document that is not there reports Updated, where replacing one reports
        // NotFound.
        Assert.Equal(SaveOutcome.Updated, await folders.DeleteIfVersionAsync(each => each.Id == "none", 1));

        // A document stored before versioning reads as version 0, and version 0 writes over it.
        await database.GetCollection<BsonDocument>("Folders").InsertOneAsync(new BsonDocument { { "_id", "old" }, { "Name", "Old" } });
        Assert.Equal(0, await folders.VersionOfAsync(each => each.Id == "old"));
        Assert.Equal(SaveOutcome.Updated, await folders.ReplaceIfVersionAsync(each => each.Id == "old", new Folder { Id = "old" }, 0));
        // The replace stores version 1, one past the 0 it read.
        Assert.Equal(1, await folders.VersionOfAsync(each => each.Id == "old"));

        // A second insert with id f is refused by the server's unique _id index, and the
        // duplicate-key error is thrown rather than turned into a SaveOutcome.
        var duplicate = await Assert.ThrowsAsync<MongoWriteException>(() => folders.InsertVersionedAsync(new Folder { Id = "f" }));
        Assert.Equal(ServerErrorCategory.DuplicateKey, duplicate.WriteError.Category);
    }
}
