namespace Misadex.Application.Security;

/// <summary>A person's stable identity, as the sign-in gives it.</summary>
public sealed record UserIdentity(string Value);
