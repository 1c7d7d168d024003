/*
 * Keeps string secrets in one DPAPI-encrypted JSON map on disk, mirrored by an in-memory
 * dictionary. Every public call goes through Load, which decrypts the file only on the first call.
 * Get reads the map under Gate; Set and Remove change it under Gate, and then Persist re-encrypts
 * and rewrites the whole file.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace RadioEncoder.Core.Data;

// Current-user DPAPI. The secret is safe at rest and readable by this
// user's processes — appropriate for stream keys / tokens.
//
// The whole store loads once and lives in memory, so decryption runs once
// per launch instead of once per lookup. An entry file that can't be read
// or decrypted (missing or corrupt) loads as empty — as if never set.
public static class SecureStore
{
    private static readonly string FilePath = Path.Combine(AppPaths.DataDir, "secure.dat");

    private static readonly Lock Gate = new();

    // Written only with Gate held. Null = not yet loaded.
    private static Dictionary<string, string>? _cache;

    private static Dictionary<string, string> Load()
    {
        // Fast path — already loaded.
        Dictionary<string, string>? cache = _cache;
        // Reading _cache outside the lock lets later calls skip locking, and the second check
        // under Gate stops two first callers from both decrypting the file.
        if (cache != null) return cache;
        using (Gate.EnterScope())
        {
            // Another thread loaded it first; its map is current.
            cache = _cache;
            if (cache != null) return cache;
            try
            {
                if (File.Exists(FilePath))
                {
                    byte[] blob = File.ReadAllBytes(FilePath);
                    byte[] plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                    cache = JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(plain)) ?? new();
                }
                else
                {
                    cache = new();
                }
            }
            catch
            {
                cache = new();
            }
            // The map is stored even when the load failed and left it empty, so the file is not
            // read again during this launch.
            _cache = cache;
            return cache;
        }
    }

    // Holds Gate so concurrent writers serialise and can't interleave
    // writes to the shared file.
    private static void Persist()
    {
        using (Gate.EnterScope())
        {
            // This is non-null because every caller runs Load first, and Load always assigns
            // _cache.
            Dictionary<string, string> cache = _cache!;
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cache));
                byte[] blob = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                // Write failures are swallowed, so a value set in memory stays visible for this
                // launch even when the file was not updated.
                File.WriteAllBytes(FilePath, blob);
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns null for a key that was never set or was removed.
    /// </summary>
    public static string? Get(string key)
    {
        Dictionary<string, string> cache = Load();
        using (Gate.EnterScope()) return cache.GetValueOrDefault(key);
    }

    public static void Set(string key, string value)
    {
        Dictionary<string, string> cache = Load();
        using (Gate.EnterScope())
        {
            cache[key] = value;
        }
        Persist();
    }

    public static void Remove(string key)
    {
        Dictionary<string, string> cache = Load();
        bool changed;
        using (Gate.EnterScope())
        {
            changed = cache.Remove(key);
        }
        // Removing a key that is not present skips rewriting the file.
        if (changed) Persist();
    }
}
