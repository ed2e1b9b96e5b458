/*
 * Plain types passed between the Steam login and game-download code and the UI, with no logic of
 * their own. They cover the login states, an immutable snapshot of the login state for display,
 * the kinds of mismatch between a file and its depot manifest, and mutable progress and result
 * objects for a download.
 */
using System.Collections.Generic;

namespace QuataTo.Services.Steam
{
    /// Состояние входа в Steam.
    public enum SteamAuthState
    {
        LoggedOut,
        Connecting,
        AwaitingCredentials,
        Awaiting2FAEmail,
        Awaiting2FAMobile,
        AwaitingMobileConfirmation,
        AwaitingQrApproval,
        QrExpired,
        LoggingOn,
        LoggedOn,
        Failed,
    }

    /// Снимок состояния входа для UI.
    public sealed class SteamAuthStateSnapshot
    {
        /// <summary>
        /// The properties are init-only, so a snapshot cannot change after creation, and each state
        /// change needs a new instance.
        /// </summary>
        public SteamAuthState State { get; init; }
        public string? AccountName { get; init; }
        public string? PersonaName { get; init; }
        public string? AvatarUrl { get; init; }
        /// SteamID64 строкой.
        public string? SteamId { get; init; }
        public string? QrPngDataUri { get; init; }
        public string? LastError { get; init; }
        public string? TwoFAEmail { get; init; }
    }

    /// Вид расхождения файла с манифестом.
    public enum DiffKind { Missing, WrongSize, Corrupted }

    /// Прогресс докачки файлов игры.
    public sealed class DownloadProgress
    {
        public string Stage { get; set; } = "";
        public string StageMessage { get; set; } = "";
        public int FilesDownloaded { get; set; }
        public int TotalFiles { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public string CurrentFile { get; set; } = "";
        public long CurrentFileBytesDone { get; set; }
        public long CurrentFileTotalBytes { get; set; }
        public double SpeedBytesPerSec { get; set; }
    }

    /// Итог докачки файлов игры.
    public sealed class DownloadResult
    {
        /// <summary>
        /// FilesOk and FilesFailed count files separately from BytesWritten.
        /// </summary>
        public int FilesOk { get; set; }
        public int FilesFailed { get; set; }
        public long BytesWritten { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Get-only, so callers add errors to this list but cannot replace it.
        /// </summary>
        public List<string> Errors { get; } = new();
    }
}
