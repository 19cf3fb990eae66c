namespace Misadex.Infrastructure.MongoDb;

/// <summary>
/// A value made once, on first use, by an asynchronous function: every caller awaits the same
/// run. A run that failed is not kept, so the next caller tries again.
/// </summary>
internal sealed class Once<T>(Func<Task<T>> make)
{
    private readonly Lock _gate = new();
    private Task<T>? _made;

    public Task<T> GetAsync()
    {
        lock (_gate)
        {
            if (_made is null || _made.IsFaulted || _made.IsCanceled)
            {
                _made = make();
            }

            return _made;
        }
    }
}
