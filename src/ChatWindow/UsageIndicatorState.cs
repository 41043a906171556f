/*
 * Builds the JSON payload the web view's usage indicator reads from an account usage response.
 * FromResponse is the entry point: a null or failed response gives an object with only HasUsage
 * set to false. Otherwise it works out the percentage used against the monthly cap, a colour
 * level, the avatar initial, the reset text and the upgrade call-to-action. ToJson then serializes
 * the object using the JsonProperty names as keys.
 */
using System;
using System.Globalization;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.ChatWindow
{
    // ═══════════════════════════════════════════════════════════════
    // USAGE INDICATOR STATE
    //
    // DTO serialized for the web view's usage indicator.
    // showMiniRing = hasLimit && usedPct >= 90.
    // ═══════════════════════════════════════════════════════════════
    public class UsageIndicatorState
    {
        // ── Centralised pricing URL ─────────────────────────────────
        public const string UpgradeUrl = "https://plugin-vendor.example/subscription";

        /// <summary>
        /// Keys come from the JsonProperty attributes, so renaming a C# property does not change
        /// what the web view receives, but editing an attribute string does.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hasUsage")]
        public bool HasUsage
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("hasLimit")]
        public bool HasLimit
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("firstName")]
        public string FirstName
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("lastName")]
        public string LastName
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("email")]
        public string Email
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("initial")]
        public string Initial
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("planName")]
        public string PlanName
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("usedPct")]
        public int UsedPct
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("leftPct")]
        public int LeftPct
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("level")]
        public string Level
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("resetText")]
        public string ResetText
        {
            get;
            set;
        }

        private bool _showMiniRing;
        [Newtonsoft.Json.JsonProperty("showMiniRing")]
        public bool ShowMiniRing
        {
            get { return _showMiniRing; }
            set { _showMiniRing = value; }
        }

        // Modal upgrade CTA contract.
        private bool _canUpgrade;
        [Newtonsoft.Json.JsonProperty("canUpgrade")]
        public bool CanUpgrade
        {
            get { return _canUpgrade; }
            set { _canUpgrade = value; }
        }

        private string _upgradeLabel;
        [Newtonsoft.Json.JsonProperty("upgradeLabel")]
        public string UpgradeLabel
        {
            get { return _upgradeLabel; }
            set { _upgradeLabel = value; }
        }

        /// <summary>
        /// This read-only instance property exposes the UpgradeUrl constant so it is serialized
        /// under "upgradeUrl". The trailing underscore is needed because a class cannot declare two
        /// members with the same name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("upgradeUrl")]
        public string UpgradeUrl_ { get { return UpgradeUrl; } }

        public static UsageIndicatorState FromResponse(UserAccountUsageResponse resp)
        {
            // Every other field keeps its default here (false, null or 0), so the web view must
            // check hasUsage before reading the rest.
            if (resp == null || !resp.Success)
                return new UsageIndicatorState { HasUsage = false };

            // A missing, zero or negative cap counts as no limit. This also keeps the division
            // below from dividing by zero.
            bool hasLimit = resp.MonthlyCostCap.HasValue && resp.MonthlyCostCap.Value > 0;
            int usedPct = 0;
            if (hasLimit)
            {
                // This uses decimal arithmetic. For example, 44.75 spent against a cap of 50 gives
                // 89.5, which rounds to 90, so the level is red and the mini ring shows. Spending
                // over the cap is clamped to 100, so LeftPct never goes below 0.
                var raw = (resp.EstimatedCostThisMonth / resp.MonthlyCostCap.Value) * 100m;
                // Round half away from zero, then clamp to 0..100.
                usedPct = (int)Math.Round(raw, MidpointRounding.AwayFromZero);
                if (usedPct < 0) usedPct = 0;
                if (usedPct > 100) usedPct = 100;
            }

            // Without a limit, UsedPct stays 0, so LeftPct is 100 and Level is green. Null names
            // and email become empty strings, and an empty plan name becomes "Free".
            return new UsageIndicatorState
            {
                HasUsage = true,
                HasLimit = hasLimit,
                FirstName = resp.FirstName ?? string.Empty,
                LastName = resp.LastName ?? string.Empty,
                Email = resp.Email ?? string.Empty,
                Initial = ComputeInitial(resp.FirstName, resp.Email),
                PlanName = string.IsNullOrEmpty(resp.PlanName) ? "Free" : resp.PlanName,
                UsedPct = usedPct,
                LeftPct = 100 - usedPct,
                Level = LevelFor(usedPct),
                ResetText = FormatReset(resp.ResetDate),
                ShowMiniRing = hasLimit && usedPct >= 90,
                CanUpgrade = resp.CanUpgrade,
                UpgradeLabel = resp.CanUpgrade ? "Upgrade your plan" : "Manage plan & billing"
            };
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Thresholds are inclusive: 90 and above is red, 80 to 89 is amber, and anything lower is
        /// green, including 0 when there is no limit.
        /// </summary>
        internal static string LevelFor(int usedPct)
        {
            if (usedPct >= 90) return "red";
            if (usedPct >= 80) return "amber";
            return "green";
        }

        /// <summary>
        /// The initial falls back from first name to email to "?". Because of the whitespace
        /// checks, the trimmed string always has a first character for Substring, so " ada" gives
        /// "A".
        /// </summary>
        private static string ComputeInitial(string firstName, string email)
        {
            if (!string.IsNullOrWhiteSpace(firstName))
                return firstName.Trim().Substring(0, 1).ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(email))
                return email.Trim().Substring(0, 1).ToUpperInvariant();
            return "?";
        }

        // Local values are converted to UTC; any other kind is treated as
        // UTC already, so the " UTC" suffix holds.
        private static string FormatReset(DateTime resetUtc)
        {
            // Unspecified values are relabelled as UTC without shifting the clock time.
            var utc = resetUtc.Kind == DateTimeKind.Local
                ? resetUtc.ToUniversalTime()
                : DateTime.SpecifyKind(resetUtc, DateTimeKind.Utc);
            // The invariant culture keeps English month abbreviations and 24-hour time whatever
            // the user's locale.
            return "Resets " + utc.ToString("d MMM yyyy, HH:mm 'UTC'", CultureInfo.InvariantCulture);
        }
    }
}
