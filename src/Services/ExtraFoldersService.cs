/*
 * Finds .pak files under one or several folders and records each one's full path, file name
 * without extension, the folder it was found through, and its size in bytes. Results come back
 * sorted largest first, and the multi-folder form drops files whose path was already seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;

namespace QuataTo.Services;

public class ExtraFolderMod
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("folder")]
    public string Folder { get; set; } = "";
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
}

public static class ExtraFoldersService
{
    /// <summary>Рекурсивно сканирует папку на .pak-моды.</summary>
    public static IReadOnlyList<ExtraFolderMod> Enumerate(string folder)
    {
        // A blank or missing folder yields an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<ExtraFolderMod>();

        var list = new List<ExtraFolderMod>();

        try
        {
            // Recurses into subfolders and skips folders it cannot open; AttributesToSkip = 0 also
            // includes hidden and system files, which the default options leave out.
            foreach (var file in Directory.EnumerateFiles(folder, "*.pak",
                         new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                // A file that cannot be read is logged and skipped, and the outer catch keeps
                // whatever was gathered before the enumeration itself failed.
                try
                {
                    var fi = new FileInfo(file);
                    list.Add(new ExtraFolderMod
                    {
                        Path = fi.FullName,
                        Name = System.IO.Path.GetFileNameWithoutExtension(fi.Name),
                        Folder = folder,
                        SizeBytes = fi.Length
                    });
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ExtraFolders] file info failed for {file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ExtraFolders] enum failed for {folder}: {ex.Message}");
        }

        list.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        return list;
    }

    /// <summary>Список из всех папок с дедупликацией по полному пути.</summary>
    public static IReadOnlyList<ExtraFolderMod> EnumerateAll(IEnumerable<string> folders)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ExtraFolderMod>();

        foreach (var folder in folders)
        {
            foreach (var mod in Enumerate(folder))
            {
                // Paths are compared case-insensitively, so a file reached through overlapping
                // folders such as C:\Mods and C:\Mods\Sub appears once, with Folder set from the
                // first folder listed.
                if (seen.Add(mod.Path))
                    result.Add(mod);
            }
        }

        result.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        return result;
    }
}
