// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// Список CM-серверов стенду не нужен: путь только запоминается, файл не читается и не пишется.
namespace SteamKit2.Discovery;

public sealed class FileStorageServerListProvider
{
    internal string FileName { get; }
    public FileStorageServerListProvider(string filename) => FileName = filename;
}
