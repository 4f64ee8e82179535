/*
 * ApiException carries a numeric status and a string code alongside its message. AccountState is a
 * plain data holder of two integer fields and eight string fields, each string starting as empty
 * rather than null.
 */
using System;

namespace RalbeTra.Membership
{
    public sealed class ApiException : Exception
    {
        public int Status;
        public string Code;

        public ApiException(int status, string code, string message) : base(message) {
            Status = status;
            Code = code;
        }
    }

    public sealed class AccountState
    {
        public int Lifetime;
        public int Banned;
        public string PhoneMask = "";
        public string IdentityType = "";
        public string IdentityMask = "";
        public string EmailMask = "";
        public string ExpireAt = "";
        public string BannedReason = "";
        public string UserId = "";
        public string ServerNow = "";
    }

}
