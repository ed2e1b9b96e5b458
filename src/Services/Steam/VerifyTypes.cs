/*
 * Holds the data for a verification run: a mutable progress snapshot, an immutable final report
 * and an internal pipeline state. None of these classes has methods. Report and state use required
 * init-only properties, so each must be set in the object initializer and cannot be reassigned,
 * though their lists and dictionaries stay mutable.
 */
using System;
using System.Collections.Generic;
using SteamKit2;
using SteamKit2.CDN;
using System.Collections.Concurrent;
using System.Buffers;
using System.Security.Cryptography;
using SteamKit2.Discovery;
using System.Runtime.CompilerServices;

namespace QuataTo.Services.Steam;

// Progress reporting.
public class VerifyProgress
{
    /// <summary>
    /// Strings default to empty so readers never see null before a stage is set.
    /// </summary>
    public string Stage { get; set; } = "";
    public string StageMessage { get; set; } = "";
    public int CurrentDepotIndex { get; set; }
    public int TotalDepots { get; set; }
    public int FilesChecked { get; set; }
    public int TotalFiles { get; set; }
    /// <summary>
    /// Byte counters are long because totals can pass the int limit of about 2.1 GB.
    /// </summary>
    public long BytesChecked { get; set; }
    public long TotalBytes { get; set; }

    // Byte-level movement within the file currently being downloaded/SHA'd.
    public long CurrentFileBytesRead { get; set; }
    public long CurrentFileTotalBytes { get; set; }
    public string CurrentFile { get; set; } = "";
}

// Final result.
public class VerifyReport
{
    public required uint AppId { get; init; }
    public required string Branch { get; init; }
    public required string GameRoot { get; init; }
    public required List<uint> Depots { get; init; }
    public required int OkFiles { get; init; }
    public required List<FileDiff> Diffs { get; init; }
    public required long MissingBytes { get; init; }
    public required long WrongSizeBytes { get; init; }
    public required long CorruptedBytes { get; init; }
}

// Internal shared state for the pipeline.
internal class VerifyState
{
    public required uint AppId { get; init; }
    public required string Branch { get; init; }
    public required string GameRoot { get; init; }
    /// <summary>
    /// Keys and manifests are looked up by uint, the same type the report uses for Depots.
    /// </summary>
    public required Dictionary<uint, byte[]> DepotKeys { get; init; }
    public required Dictionary<uint, DepotManifest> Manifests { get; init; }
    public required List<Server> Servers { get; init; }
}
