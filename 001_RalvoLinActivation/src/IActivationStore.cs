namespace RalvoLin.Activation;

/// <summary>
/// The local activation cache.
/// </summary>
public interface IActivationStore
{
    /// <summary>Returns the stored server activation decision, or null when
    /// <see cref="Save"/> never stored one.</summary>
    StoredActivation? Load();

    /// <summary>Write the server activation decision replacing the previous one.</summary>
    void Save(StoredActivation activation);

    /// <summary>Removes the stored activation decision.</summary>
    void Clear();
}
