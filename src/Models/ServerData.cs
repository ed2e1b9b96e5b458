/*
 * Plain data shapes for the launcher's server list, with no logic of their own. ServerData is one
 * list entry: its addresses, mods, edition and last polled status, plus alternative query routes
 * held as ServerRoute. ServerJsonData and ServerJsonRoute mirror raw rows of the server list
 * response, where ports and the edition arrive as strings. Nothing in these classes converts one
 * shape into the other.
 */
using System;
using System.Collections.Generic;
using QuataTo.Services;

namespace QuataTo.Models
{
    /// Сервер в списке лаунчера: из getservers.php, кэша или пользовательский.
    public class ServerData
    {
        /// host:port, &lt;kind&gt;:&lt;title&gt; или custom:&lt;id&gt;.
        public string? Id { get; set; }
        /// "conan", "dune" (нижний регистр).
        public string? Kind { get; set; }
        public string? Name { get; set; }
        public string? ShortDescription { get; set; }
        public string? Description { get; set; }
        public string? IconUrl { get; set; }
        public string? BackgroundUrl { get; set; }
        public string? Ip { get; set; }
        public int GamePort { get; set; }
        public int QueryPort { get; set; }
        /// <summary>
        /// Numeric mod ids, kept apart from LocalMods, which holds strings.
        /// </summary>
        public List<long> Mods { get; set; } = new();
        public List<string> LocalMods { get; set; } = new();
        public GameEdition Edition { get; set; }
        public bool IsCustom { get; set; }
        public bool IsOnline { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; }
        /// <summary>
        /// Nullable, unlike Players and MaxPlayers, so a missing ping is not the same as zero.
        /// </summary>
        public int? Ping { get; set; }
        /// <summary>
        /// Map and FullName default to empty strings rather than null.
        /// </summary>
        public string Map { get; set; } = "";
        public string FullName { get; set; } = "";
        public DateTime LastUpdate { get; set; }
        public List<ServerRoute> AltRoutes { get; set; } = new();
    }

    /// Запасной маршрут опроса сервера (другой хост/порт).
    public class ServerRoute
    {
        public string? Title { get; set; }
        public string Host { get; set; } = "";
        public int QueryPort { get; set; }
    }

    /// Строка ответа getservers.php?expanded=true.
    public class ServerJsonData
    {
        public string? Title { get; set; }
        public string? Kind { get; set; }
        public string? Host { get; set; }
        public string? Port { get; set; }
        /// <summary>
        /// Port and QueryPort are strings here, while ServerData holds them as int.
        /// </summary>
        public string? QueryPort { get; set; }
        public string? ShortDescription { get; set; }
        public string? Description { get; set; }
        public string? IconUrl { get; set; }
        public string? BackgroundUrl { get; set; }
        public string? Edition { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// The initializer gives an empty list when a row has no ModList property.
        /// </summary>
        public List<string> ModList { get; set; } = new();
        public int? Players { get; set; }
        public int? MaxPlayers { get; set; }
        /// <summary>
        /// Nullable, unlike ServerData.AltRoutes, so a row without routes deserializes to null
        /// rather than an empty list.
        /// </summary>
        public List<ServerJsonRoute>? AltRoutes { get; set; }
    }

    /// Запасной маршрут в JSON (порты строками).
    public class ServerJsonRoute
    {
        public string? Title { get; set; }
        public string? Host { get; set; }
        public string? QueryPort { get; set; }
    }
}
