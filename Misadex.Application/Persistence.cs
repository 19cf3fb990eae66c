namespace Misadex.Application.Persistence;

/// <summary>A record that carries the version its optimistic writes check.</summary>
public interface IVersioned
{
    long Version { get; set; }
}

/// <summary>How a versioned write ended.</summary>
public enum SaveOutcome
{
    /// <summary>The write was made.</summary>
    Updated,

    /// <summary>Another write changed the record since it was read.</summary>
    VersionConflict,

    /// <summary>There is no record to write over.</summary>
    NotFound,
}
