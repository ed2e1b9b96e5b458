namespace QuataTo.Services.Games
{
    /// Игра в Steam.
    public sealed record GameProfile(uint SteamAppId);

    /// Редакция игры: ветка Steam, из которой она ставится.
    public sealed record GameEditionInfo(string Branch);

    /// Редакции игр, которые лаунчер умеет проверять и ставить.
    public static class GameProfileRegistry
    {
        private static readonly GameProfile Conan = new(440900);

        /// "legacy" / "enhanced"; null — неизвестная редакция.
        public static (GameProfile Profile, GameEditionInfo Edition)? ResolveByEditionId(string editionId)
            => editionId switch
            {
                "enhanced" => (Conan, new GameEditionInfo("public")),
                "legacy" => (Conan, new GameEditionInfo("conan-exiles-legacy")),
                _ => null,
            };
    }
}
