/*
 * Defines string constants, one section name and fourteen entry names, that other code can use as
 * keys within that section.
 */
namespace RalbeTra.Membership
{
    // 存储在 Ixtara.Account 下的 key
    public static class AccountKeys
    {
        /// <summary>
        /// As const fields, these values are copied into every assembly that uses them, so changing
        /// one means rebuilding those callers.
        /// </summary>
        public const string Section = "Ixtara.Account";
        public const string ApiBase = "ApiBase";
        public const string Token = "Token";
        public const string ExpireAt = "ExpireAt";
        public const string Lifetime = "Lifetime";
        public const string Banned = "Banned";
        public const string Points = "Points";
        public const string InviteUrl = "InviteUrl";
        public const string InviteCount = "InviteCount";
        public const string InviteCode = "InviteCode";
        public const string PhoneMask = "PhoneMask";
        public const string SavedServerNow = "SavedServerNow";
        public const string BannedReason = "BannedReason";
        public const string ServerCheckedAt = "ServerCheckedAt";
        public const string KickedOut = "KickedOut";
    }
}
