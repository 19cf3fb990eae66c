namespace Misadex.Application.Audit;

/// <summary>What an audited value is, and so which form it is stored in.</summary>
public enum AuditValueKind
{
    Text,
    Number,
    Flag,
    Date,
    Time,
    Instant,
    Duration,
    Members,
}

/// <summary>One audited value; <see cref="AuditValueKind.Members"/> holds a list of values.</summary>
public sealed record AuditValue(AuditValueKind Kind, object Value);

/// <summary>One member a write changed, with its value before and after.</summary>
public sealed record AuditDetail(string Member, AuditValue? Before, AuditValue? After, bool Secret);

/// <summary>What a write was made to.</summary>
public sealed record AuditSubject(string Kind, string? Identifier);
