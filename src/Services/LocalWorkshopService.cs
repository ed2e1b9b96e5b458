/*
 * Lists the workshop items installed for a Steam app by scanning the app's workshop content
 * directory. Only folders whose names are all ASCII digits count as items; the size of each is the
 * total length of all files beneath it. Failures degrade rather than throw: an unreadable root
 * gives an empty list, and an unreadable item keeps whatever size was summed before the error.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

/// <summary>Enumerates the locally installed workshop mods — the
/// numeric per-item folders under the Steam workshop content directory
/// of the app, largest first.</summary>
public static class LocalWorkshopService
{
    public static IReadOnlyList<LocalWorkshopMod> Enumerate(int appId)
    {
        string? root = GameDetectionService.GetSteamWorkshopPath(appId);
        // A missing or unknown workshop directory yields an empty list, not an error.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return Array.Empty<LocalWorkshopMod>();

        var list = new List<LocalWorkshopMod>();
        DirectoryInfo[] children;
        try { children = new DirectoryInfo(root).GetDirectories(); }
        catch (Exception ex)
        {
            Debug.WriteLine($"[LocalWorkshop] enum root failed: {ex.Message}");
            return Array.Empty<LocalWorkshopMod>();
        }

        foreach (var mod in children)
        {
            // Workshop mod folders are bare numeric ids; anything
            // else is skipped.
            if (!IsAllDigits(mod.Name)) continue;
            // If enumeration throws partway through, the bytes counted so far stay in size, so the
            // figure can be low.
            long size = 0;
            try
            {
                foreach (var f in mod.EnumerateFiles("*", SearchOption.AllDirectories))
                    size += f.Length;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[LocalWorkshop] size calc failed for {mod.FullName}: {ex.Message}");
            }
            list.Add(new LocalWorkshopMod
            {
                Id = mod.Name,
                SizeBytes = size,
                Path = mod.FullName,
            });
        }
        // Sorts in descending order: b is compared to a, so the largest folder comes first.
        list.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        return list;
    }

    private static bool IsAllDigits(string s)
    {
        // An empty name is rejected, so a digit-only check cannot pass by default.
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s)
            if (c is < '0' or > '9') return false;
        return true;
    }
}

public class LocalWorkshopMod
{
    /// <summary>
    /// The JSON names are lower camel case: id, sizeBytes, path.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}
