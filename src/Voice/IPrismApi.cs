namespace FE3HAccess.Voice;

// What the app uses of the speech bridge.
internal interface IPrismApi : IDisposable
{
    // The backends the bridge offers; NameOf what each one is, Start opens one.
    IReadOnlyList<ulong> Backends();

    /// <summary>
    /// The bridge's name for a backend id.
    /// </summary>
    string NameOf(ulong id);

    // May return zero when the backend cannot be started.
    nint Start(ulong id);

    /// <summary>
    /// The name of a started backend.
    /// </summary>
    string Name(nint backend);

    /// <summary>
    /// Speaks the text. When interrupt is true it cuts off what is being spoken. An error comes
    /// back as a number ErrorName can turn into a name.
    /// </summary>
    int Output(nint backend, string text, bool interrupt);

    /// <summary>
    /// Closes a backend that Start opened.
    /// </summary>
    void Free(nint backend);

    int Stop(nint backend);

    // The bridge's name for an error a method answered with.
    string ErrorName(int error);

    /// <summary>
    /// Whether something changed since the last call; reading it clears it.
    /// </summary>
    bool TakeChanged();
}
