/*
 * Keeps one activation as JSON in a file, by default in the user's local application data folder.
 * Load treats a missing, unreadable or malformed file as no activation, as well as one lacking a
 * licence or refresh token. Save creates the folder and overwrites the whole file. Clear deletes
 * it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalvoLin.Activation;

public sealed class FileActivationStore : IActivationStore
{
    private readonly string _path;

    public FileActivationStore(string path) => _path = path;

    public static FileActivationStore Standard()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalvoLin", "activation.json"));

    public StoredActivation? Load()
    {
        if (!File.Exists(_path))
            return null;
        try
        {
            StoredBody? body = JsonSerializer.Deserialize<StoredBody>(File.ReadAllText(_path));
            // A record without a licence or with an empty refresh token is treated as absent
            // rather than partially restored.
            return body?.License is null || string.IsNullOrEmpty(body.RefreshToken)
                ? null
                : new StoredActivation(body.License, body.RefreshToken,
                    DateTimeOffset.FromUnixTimeSeconds(body.LastSeenAt));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(StoredActivation activation)
    {
        // Creates the folder on the first save; later saves overwrite the file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var body = new StoredBody
        {
            License = activation.License,
            RefreshToken = activation.RefreshToken,
            LastSeenAt = activation.LastSeenAt.ToUnixTimeSeconds()
        };
        File.WriteAllText(_path,
            JsonSerializer.Serialize(body));
    }

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }

    public sealed class StoredBody
    {
        [JsonPropertyName("license")]
        public LicenseEnvelope? License { get; set; }

        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("lastSeenAt")]
        public long LastSeenAt { get; set; }
    }
}
