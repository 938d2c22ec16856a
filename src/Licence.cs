using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CareDesk;

/// <summary>
/// The 14-day trial and the licence key. The trial counts from the first time CareDesk starts on this
/// account. A key is checked on this PC alone: its last group must match a check worked out from the
/// first five groups with a value that only CareDesk holds, so nothing is sent over the internet.
/// </summary>
public static class Licence
{
    public const int TrialDays = 14;

    // The key alphabet leaves out I, L, O and U, which are easily misread as 1, 1, 0 and V.
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    static readonly Regex Shape = new(@"^[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){5}$");
    static readonly byte[] Secret = Encoding.UTF8.GetBytes("CareDesk 1 licence check: 7Q3M-KX2V");

    /// <summary>
    /// Set only by the live test: while it is "expired" the trial counts as over and this copy as
    /// unlicensed, so the locked pages can be checked on a licensed PC.
    /// </summary>
    public static string? TestState { get; set; }

    static string Clean(string key) => (key ?? "").Trim().ToUpperInvariant();

    /// <summary>Whether the key has the right shape and its check group matches.</summary>
    public static bool IsValid(string key)
    {
        key = Clean(key);
        if (!Shape.IsMatch(key)) return false;
        var body = key[..24].Replace("-", "");
        var hash = HMACSHA256.HashData(Secret, Encoding.ASCII.GetBytes(body));
        // The first 20 bits of the hash, five bits per character, make the four check characters.
        int bits = (hash[0] << 12) | (hash[1] << 4) | (hash[2] >> 4);
        var check = new string(Enumerable.Range(0, 4).Select(i => Alphabet[(bits >> (15 - 5 * i)) & 31]).ToArray());
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(check), Encoding.ASCII.GetBytes(key[25..]));
    }

    /// <summary>Saves the key when it is valid. Returns whether it was.</summary>
    public static bool Activate(string key)
    {
        if (!IsValid(key)) return false;
        Store.Set("licence", Clean(key));
        Log.Write("Licence key accepted");
        return true;
    }

    public static string SavedKey => Store.Get("licence");

    public static bool IsLicensed => TestState != "expired" && IsValid(SavedKey);

    /// <summary>
    /// Whole days of the trial left, 0 once it is over. The first call on a new account starts the
    /// trial. A start date that does not read, or that lies in the future, counts as an ended trial.
    /// </summary>
    public static int TrialDaysLeft
    {
        get
        {
            if (TestState == "expired") return 0;
            var saved = Store.Get("trialStart");
            if (saved == "") Store.Set("trialStart", saved = DateTime.Now.ToString("o"));
            if (!DateTime.TryParse(saved, null, DateTimeStyles.RoundtripKind, out var start) || start > DateTime.Now) return 0;
            // For example, a trial started 3 days and 5 hours ago has 11 days left.
            return Math.Max(0, TrialDays - (int)(DateTime.Now - start).TotalDays);
        }
    }

    /// <summary>The sentence Settings shows about the licence.</summary>
    public static string StatusText =>
        IsLicensed ? "CareDesk is licensed on this PC."
        : TrialDaysLeft > 0 ? $"Free trial: {TrialDaysLeft} day(s) left."
        : "The free trial has ended.";
}
