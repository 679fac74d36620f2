/*
 * Saves and loads the last session profile as indented camelCase JSON. Serialization turns the
 * profile into a JSON object and then overwrites the password and key fields with their protected
 * text. Loading reverses this and unprotects both secrets. One semaphore orders the sync and async
 * saves, so each write of the file is finished before the next one starts. Reads do not take the
 * semaphore.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;

namespace CashMigrator.Application.Configuration;

/// <summary>
/// The last connection profile as camelCase JSON at <see cref="CashMigratorPaths.LastSessionFilePath"/>.
/// The SQL password and the API key are stored only through <see cref="ISecretProtector"/>.
/// </summary>
public sealed class LastSessionStore
{
    /// <summary>
    /// Must match the camelCase names the serializer writes for SqlPassword and JalvoTixKey, so
    /// that the assignment in Serialize replaces the plain value instead of adding a second key.
    /// </summary>
    private const string SqlPasswordKey = "sqlPassword";
    private const string ApiKeyKey = "jalvoTixKey";

    /// <summary>
    /// Shared by both load and save. The camelCase naming policy maps file names back to the
    /// profile's properties on read, and enums are stored as their names, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// UTF-8 without a byte order mark, used both to read and to write the file.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly ISecretProtector _secretProtector;

    // Saves may overlap (the formats grid saves without awaiting), so writes are serialized.
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public LastSessionStore(ISecretProtector secretProtector)
    {
        _secretProtector = secretProtector;
    }

    public string FilePath => CashMigratorPaths.LastSessionFilePath;

    /// <summary>
    /// Null when there is no file, or when it cannot be read, parsed or decrypted.
    /// </summary>
    public async Task<MigrationProfile?> LoadAsync()
    {
        // Every failure becomes null, including a missing directory, bad JSON, and an Unprotect
        // that throws. Callers cannot tell these cases apart.
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            string json;
            using (var reader = new StreamReader(FilePath, Utf8))
            {
                json = await reader.ReadToEndAsync();
            }

            var profile = JsonSerializer.Deserialize<MigrationProfile>(json, JsonOptions);
            if (profile is null)
            {
                return null;
            }

            // Null secrets become empty strings before unprotecting, so the profile never carries
            // a null password or key after a load.
            profile.SqlPassword = _secretProtector.Unprotect(profile.SqlPassword ?? string.Empty);
            profile.JalvoTixKey = _secretProtector.Unprotect(profile.JalvoTixKey ?? string.Empty);
            // A file without the formats list yields null here; replacing it with an empty list
            // lets callers add to it and iterate over it.
            profile.FormatosDefinidos ??= new List<FormatoDefinicionProfileRow>();
            return profile;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The blocking version, for callers that cannot await. Serializing and protecting happen
    /// before the gate, so the gate is held only for the disk write.
    /// </summary>
    public void Save(MigrationProfile profile)
    {
        var json = Serialize(profile);
        _writeGate.Wait();
        try
        {
            CashMigratorPaths.EnsureDirectories();
            File.WriteAllText(FilePath, json, Utf8);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// The awaitable version. It waits on the same gate as Save, so an async save and a sync save
    /// never write the file at the same time.
    /// </summary>
    public async Task SaveAsync(MigrationProfile profile)
    {
        var json = Serialize(profile);
        await _writeGate.WaitAsync();
        try
        {
            CashMigratorPaths.EnsureDirectories();
            // Opens with append set to false, so the file is truncated and fully rewritten on each
            // save.
            using var writer = new StreamWriter(FilePath, false, Utf8);
            await writer.WriteAsync(json);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private string Serialize(MigrationProfile profile)
    {
        // Serializes to a node first so the two secret fields can be replaced before the text is
        // produced. The plain secrets are never written to the returned JSON.
        var node = JsonSerializer.SerializeToNode(profile, JsonOptions)!.AsObject();
        node[SqlPasswordKey] = _secretProtector.Protect(profile.SqlPassword ?? string.Empty);
        node[ApiKeyKey] = _secretProtector.Protect(profile.JalvoTixKey ?? string.Empty);
        return node.ToJsonString(JsonOptions);
    }
}
