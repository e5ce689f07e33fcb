/*
 * Holds a cloud token with its expiry string, profile details and usage counters, and tells
 * whether the token is still usable.
 */
using System;

namespace Evdefen.Cloud
{
    sealed class CloudConnectionData
    {
        public string Token { get; set; }
        public string ExpiresAtUtc { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string RegisteredAt { get; set; }
        public int ToolRuns { get; set; }
        public int SavedMinutes { get; set; }
        public string LastEventAt { get; set; }

        /// <summary>
        /// Needs a non-blank token and an expiry that parses and lies more than one minute past the
        /// current UTC time; a missing or unparsable expiry counts as invalid.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Token) &&
            DateTime.TryParse(ExpiresAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expires) &&
            expires.ToUniversalTime() > DateTime.UtcNow.AddMinutes(1);
    }

}
