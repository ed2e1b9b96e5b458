/*
 * Exception type carrying only a message, told apart from others by its type.
 */
namespace QuataTo.Services.Steam
{
    internal sealed class SteamTokenRejectedException : Exception
    {
        public SteamTokenRejectedException(string message) : base(message) { }
    }
}
