/*
 * Round-trip tests for the four people and access stores against the shared MongoDB test server,
 * each test on its own host. Grants and deactivations are saved, read, listed and removed; grant
 * settings start absent and are replaced on each save; preferences are restated whole; and
 * sign-ins keep the first time seen while the name, user name and last seen follow the latest
 * sign-in.
 */
using Microsoft.Extensions.DependencyInjection;
using Misadex.Application.GrantedAccess;
using Misadex.Application.People;
using Misadex.Application.Security;

namespace Misadex.Infrastructure.MongoDb.Tests;

[Collection(nameof(MongoServer))]
public sealed class StoreTests(MongoServer server)
{
    private static readonly UserIdentity Ada = new("ada");
    private static readonly UserIdentity Admin = new("admin");
    /// <summary>
    /// A fixed UTC instant, so stored and read times compare equal without depending on the clock.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);

    [Fact]
    public async Task Grants_are_saved_read_listed_and_removed_and_settings_saved_and_read()
    {
        using var host = server.Host();
        var store = host.Services.GetRequiredService<IGrantedAccessStore>();
        var grant = new AccessGrant(Ada, null, new HashSet<string> { "Editor", "Author" }, Admin, At, "Admin");

        await store.SaveAsync(grant);

        var read = await store.ReadAsync(Ada);
        // The profiles come back as a set compared by reference, so the record is compared with
        // the read set swapped in, and the contents are checked apart, sorted.
        Assert.Equal(grant with { Profiles = read!.Profiles }, read);
        Assert.Equal(["Author", "Editor"], read.Profiles.Order());
        Assert.Equal(Ada, Assert.Single(await store.ListAsync()).Person);
        await store.RemoveAsync(Ada);
        Assert.Null(await store.ReadAsync(Ada));
        Assert.Empty(await store.ListAsync());

        Assert.Null(await store.ReadSettingsAsync());
        // No changer, time or name: these must read back as nulls, not as default values.
        var unchanged = new GrantedAccessSettings(true, null, null, null);
        await store.SaveSettingsAsync(unchanged);
        Assert.Equal(unchanged, await store.ReadSettingsAsync());
        var changed = new GrantedAccessSettings(false, Admin, At, "Admin");
        await store.SaveSettingsAsync(changed);
        Assert.Equal(changed, await store.ReadSettingsAsync());
    }

    [Fact]
    public async Task Deactivations_are_saved_read_listed_and_removed()
    {
        using var host = server.Host();
        var store = host.Services.GetRequiredService<IDeactivationStore>();
        var deactivation = new Deactivation(Ada, "Ada", Admin, At, null);

        await store.SaveAsync(deactivation);

        Assert.Equal(deactivation, await store.ReadAsync(Ada));
        Assert.Equal(deactivation, Assert.Single(await store.ListAsync()));
        await store.RemoveAsync(Ada);
        Assert.Null(await store.ReadAsync(Ada));
        Assert.Empty(await store.ListAsync());
    }

    [Fact]
    public async Task Preferences_are_saved_read_and_restated_whole()
    {
        using var host = server.Host();
        var store = host.Services.GetRequiredService<IPersonPreferencesStore>();
        var first = new PersonPreferences(Ada, "fr", "Dark", Admin, At, "Admin");
        await store.SaveAsync(first);
        Assert.Equal(first, await store.ReadAsync(Ada));

        // The second save has no colour mode and another changer; reading it back equal shows that
        // nothing of the first was kept.
        var second = new PersonPreferences(Ada, "en", null, Ada, At.AddDays(1), null);
        await store.SaveAsync(second);

        Assert.Equal(second, await store.ReadAsync(Ada));
        Assert.Null(await store.ReadAsync(Admin));
    }

    [Fact]
    public async Task Sign_ins_keep_first_seen_and_move_the_rest_on()
    {
        using var host = server.Host();
        var register = host.Services.GetRequiredService<ISignInRegister>();

        await register.RecordAsync(new SignIn(Ada, "Ada", "ada1"), At);
        // The null user name of this later sign-in replaces ada1, as the expected record shows,
        // while FirstSeen stays At.
        await register.RecordAsync(new SignIn(Ada, "Ada L.", null), At.AddHours(1));

        var expected = new RegisteredPerson(Ada, "Ada L.", null, At, At.AddHours(1));
        Assert.Equal(expected, await register.ReadAsync(Ada));
        Assert.Equal(expected, Assert.Single(await register.ListAsync()));
        Assert.Null(await register.ReadAsync(Admin));
    }
}
