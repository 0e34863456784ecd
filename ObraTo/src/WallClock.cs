namespace ObraTo;

/// <summary>
/// A testable abstraction that returns the 'now' time, having a default implementation
/// that returns DateTimeOffset.Now with nanoseconds removed,
/// but allowing mutation of this delegate, e.g. for mocking in a testing environment.
/// </summary>
public static class WallClock
{
    /// <summary>
    /// The default trims ticks below one microsecond from the local current time.
    /// </summary>
    private static Func<DateTimeOffset> _nowDelegate =
        () => DateTimeOffsetExtensions.RemoveNanoseconds(DateTimeOffset.Now);

    /// <summary>
    /// Overrides the implementation of the <see cref="Now"/> method
    /// </summary>
    /// <remarks>
    /// For testing purposes, most likely.
    /// </remarks>
    public static void OverrideNow(Func<DateTimeOffset> newNowDelegate)
    {
        // The replacement applies to every caller in the process, including parallel tests, and
        // stays until overridden again; no reset to the default exists.
        _nowDelegate = newNowDelegate;
    }

    /// <summary>
    /// Gets the current date and time.
    /// </summary>
    /// <remarks>
    /// The default implementation of this method returns the current local date and time.
    /// It can be overridden for testing purposes but the delegate must not
    /// be null, otherwise an exception is thrown.
    /// </remarks>
    public static DateTimeOffset Now => _nowDelegate.Invoke();
}
