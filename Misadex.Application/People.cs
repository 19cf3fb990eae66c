using Misadex.Application.Security;

namespace Misadex.Application.People;

/// <summary>That a person was deactivated, by whom and when.</summary>
public sealed record Deactivation(
    UserIdentity Person,
    string? Name,
    UserIdentity DeactivatedBy,
    DateTimeOffset DeactivatedAt,
    string? DeactivatedByName);

/// <summary>What a person picked for how the service answers them.</summary>
public sealed record PersonPreferences(
    UserIdentity Person,
    string? Language,
    string? ColourMode,
    UserIdentity ChangedBy,
    DateTimeOffset ChangedAt,
    string? ChangedByName);

/// <summary>One sign-in, as the sign-in names the person.</summary>
public sealed record SignIn(UserIdentity Identity, string? Name, string? UserName);

/// <summary>A person who has signed in, first and last seen.</summary>
public sealed record RegisteredPerson(
    UserIdentity Identity,
    string? Name,
    string? UserName,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen);

public interface IDeactivationStore
{
    Task<Deactivation?> ReadAsync(UserIdentity person, CancellationToken ct = default);

    Task<IReadOnlyList<Deactivation>> ListAsync(CancellationToken ct = default);

    Task SaveAsync(Deactivation deactivation, CancellationToken ct = default);

    Task RemoveAsync(UserIdentity person, CancellationToken ct = default);
}

public interface IPersonPreferencesStore
{
    Task<PersonPreferences?> ReadAsync(UserIdentity person, CancellationToken ct = default);

    Task SaveAsync(PersonPreferences preferences, CancellationToken ct = default);
}

public interface ISignInRegister
{
    Task RecordAsync(SignIn signIn, DateTimeOffset at, CancellationToken ct = default);

    Task<IReadOnlyList<RegisteredPerson>> ListAsync(CancellationToken ct = default);

    Task<RegisteredPerson?> ReadAsync(UserIdentity identity, CancellationToken ct = default);
}
