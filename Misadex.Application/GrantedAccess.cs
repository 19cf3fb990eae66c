/*
 * Records of which profiles each person is granted and of the instance's setting on whether supers
 * may grant super, each with who changed it last and when. IGrantedAccessStore reads, lists, saves
 * and removes grants by person, and reads and saves the one settings record.
 */
using Misadex.Application.Security;

namespace Misadex.Application.GrantedAccess;

/// <summary>The profiles one person is granted, and who changed them last.</summary>
public sealed record AccessGrant(
    UserIdentity Person,
    string? Name,
    IReadOnlySet<string> Profiles,
    UserIdentity ChangedBy,
    DateTimeOffset ChangedAt,
    string? ChangedByName);

/// <summary>The instance's settings for granting access.</summary>
public sealed record GrantedAccessSettings(
    bool SupersMayGrantSuper,
    UserIdentity? ChangedBy,
    DateTimeOffset? ChangedAt,
    string? ChangedByName);

public interface IGrantedAccessStore
{
    Task<AccessGrant?> ReadAsync(UserIdentity person, CancellationToken ct = default);

    Task<IReadOnlyList<AccessGrant>> ListAsync(CancellationToken ct = default);

    Task SaveAsync(AccessGrant grant, CancellationToken ct = default);

    Task RemoveAsync(UserIdentity person, CancellationToken ct = default);

    /// <summary>
    /// Null when no settings have been saved yet; the store tests read null before the first save.
    /// </summary>
    Task<GrantedAccessSettings?> ReadSettingsAsync(CancellationToken ct = default);

    Task SaveSettingsAsync(GrantedAccessSettings settings, CancellationToken ct = default);
}
