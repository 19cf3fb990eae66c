/*
 * Runs a MongoDB-backed host with settings from the command line, saves and lists one access
 * grant, then inserts a versioned Note, moves it into the trash can, lists the trash can's entries
 * and restores the first. AddMongoDb leaves the trash can's kinds to the caller, so the program
 * registers its own TrashCanRegistration before building the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Misadex.Application.GrantedAccess;
using Misadex.Application.Persistence;
using Misadex.Application.Security;
using Misadex.Application.TrashCan;
using Misadex.Infrastructure.MongoDb;
using Misadex.Infrastructure.MongoDb.Persistence;
using MongoDB.Driver;

// Settings come from the command line: --MongoDb:ConnectionString=... --MongoDb:DatabaseName=...
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddMongoDb(builder.Configuration);
// KindOf(typeof(Note)) finds this kind by record type, and its StoredIn names the same Notes
// collection the example inserts into below.
builder.Services.AddSingleton(new TrashCanRegistration(
    new TrashCanKind("Note", typeof(Note), "Notes", TrashCanKeeping.MetaData, [], [])));

using var host = builder.Build();
// Starting the host also starts the hosted audit-index and retention services.
await host.StartAsync();

var grants = host.Services.GetRequiredService<IGrantedAccessStore>();
var admin = new UserIdentity("admin");
await grants.SaveAsync(new AccessGrant(
    new UserIdentity("ada"), "Ada", new HashSet<string> { "Editor" }, admin, DateTimeOffset.UtcNow, "Admin"));
foreach (var grant in await grants.ListAsync())
{
    Console.WriteLine($"Grant: {grant.Person.Value} ({grant.Name}): {string.Join(", ", grant.Profiles)}");
}

var notes = host.Services.GetRequiredService<IMongoDatabase>().GetCollection<Note>("Notes");
var note = new Note { Id = Guid.NewGuid().ToString(), Text = "Buy milk" };
// InsertVersionedAsync sets note.Version to 1 as it inserts, as the versioned-writes tests check,
// so the move below passes the version actually stored.
await notes.InsertVersionedAsync(note);

var trashCan = host.Services.GetRequiredService<ITrashCanStore>();
await trashCan.MoveAsync(new TrashCanMove(
    new TrashCanDeletion(typeof(Note), note.Id, note.Version, []), null, DateTimeOffset.UtcNow));
var entries = await trashCan.ListAsync(new TrashCanQuery(null, null));
foreach (var entry in entries)
{
    Console.WriteLine($"Trash can: {entry.Record.Kind} {entry.Record.Id}, deleted at {entry.DeletedAt:O}");
}

// Takes the first listed entry, so the listing must not be empty; the result prints as Restored,
// Gone, or IdTakenBy followed by the kind and id of the record holding the id.
Console.WriteLine($"Restore: {await trashCan.RestoreAsync(entries[0].Id)}");
await host.StopAsync();

/// <summary>The example's own record, of which the trash can keeps deleted ones.</summary>
internal sealed class Note : IVersioned
{
    public string Id { get; set; } = "";

    public long Version { get; set; }

    public string Text { get; set; } = "";
}
