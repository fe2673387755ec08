using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TouchBridge;

/// <summary>What a licence key lets its owner do.</summary>
public sealed class LicenseInfo
{
    public int Version { get; set; } = 1;
    public string Id { get; set; } = "";

    /// <summary>Who the licence was issued to, shown in the UI.</summary>
    public string Customer { get; set; } = "";

    /// <summary>
    /// Machine ID this key is tied to (see <see cref="MachineId"/>).
    /// Empty means it works anywhere.
    /// </summary>
    public string Machine { get; set; } = "";

    public LicenseTier Tier { get; set; }
    public DateTime Issued { get; set; }

    /// <summary>Null for perpetual licences.</summary>
    public DateTime? Expires { get; set; }

    /// <summary>Lets a key change the zone cap that applies outside the licensed states.</summary>
    public int? MaxZones { get; set; }

    public string Notes { get; set; } = "";
}

/// <summary>
/// Offline licence verification.
///
/// A key is <c>TZ1-{payload}-{signature}</c> where the payload is the JSON above
/// (base64 with a separator-safe alphabet) and the signature is ECDSA P-256 over the
/// exact payload bytes.
///
/// Only the PUBLIC key ships in this file. Because the check runs on people's PCs, a
/// determined person can defeat it regardless - it is there to stop honest mistakes
/// and casual copying, not to be a copy-protection scheme.
///
/// No network is used.
/// </summary>
public static class LicenseKey
{
    private const string Prefix = "TZ1";

    /// <summary>
    /// Public half of the signing key, base64-encoded DER (SubjectPublicKeyInfo).
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP/fVad3pKLgCkMZsxk5ft5IzGfsde5d+HyfEU0sKFRC9mSgj4DgGZTxxmfL8IMkeX5jFtd+F3eE1cmcdM0HWJw==";

    /// <summary>
    /// Enums are written by name, and null members are left out, so a perpetual key carries no
    /// Expires field at all.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>True once a real public key has been configured.</summary>
    public static bool IsConfigured => !PublicKey.Contains("PLACEHOLDER", StringComparison.Ordinal);

    /// <summary>
    /// The signature covers the exact serialized bytes, and TryParse verifies those same bytes
    /// before deserializing, so JSON formatting never has to round-trip.
    /// </summary>
    public static string Encode(LicenseInfo info, ECDsa privateKey)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(info, PayloadOptions);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        // Base64Url uses '.' and '_' and drops padding, so neither part can contain '-', and
        // splitting the key on '-' always gives exactly three pieces.
        return $"{Prefix}-{Base64Url(payload)}-{Base64Url(signature)}";
    }

    public static bool TryParse(string text, out LicenseInfo info, out string error)
    {
        info = new LicenseInfo();
        error = "";

        if (!IsConfigured)
        {
            error = "This build has no signing key configured.";
            return false;
        }

        // Whitespace and quote marks are stripped so keys that were wrapped, indented or quoted in
        // an email still parse.
        var cleaned = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '"').ToArray());
        var parts = cleaned.Split('-');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            error = "That does not look like a licence key.";
            return false;
        }

        // A part with characters outside the base64 alphabet, or with an impossible length, makes
        // FromBase64Url throw; that is reported as a damaged key.
        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(parts[1]);
            signature = FromBase64Url(parts[2]);
        }
        catch
        {
            error = "The licence key is damaged - check it was copied in full.";
            return false;
        }

        try
        {
            // A fresh ECDsa instance is created and disposed for each check; nothing is cached
            // between calls.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                error = "This licence key is not valid.";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = $"Could not check the licence: {ex.Message}";
            return false;
        }

        try
        {
            // Deserializing only after the signature check means no unsigned JSON is ever read; a
            // literal null payload gives an empty LicenseInfo.
            info = JsonSerializer.Deserialize<LicenseInfo>(payload, PayloadOptions) ?? new LicenseInfo();
        }
        catch
        {
            error = "The licence contents could not be read.";
            return false;
        }

        // Rejects payloads from a newer key format, whose fields this version may read wrongly.
        if (info.Version > 1)
        {
            error = "This licence needs a newer version of TouchBridge.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Standard base64 with '+' turned to '.', '/' turned to '_', and trailing '=' removed.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '.').Replace('/', '_').TrimEnd('=');

    private static byte[] FromBase64Url(string text)
    {
        var normal = text.Replace('.', '+').Replace('_', '/');
        // Restores the padding by rounding the length up to a multiple of 4, e.g. a length of 6
        // becomes 8 with "==" added, while a length of 8 stays 8.
        return Convert.FromBase64String(normal.PadRight((normal.Length + 3) / 4 * 4, '='));
    }
}

/// <summary>Works out what the installed licence allows.</summary>
/// <remarks>
/// Deliberately soft: a lapsed subscription does not stop the app. It degrades to
/// <see cref="FreeZones"/> projections.
/// </remarks>
public sealed class LicenseManager
{
    /// <summary>Length of the trial.</summary>
    public const int TrialDays = 1;

    /// <summary>Days of grace after a subscription's paid period.</summary>
    public const int GraceDays = 14;

    /// <summary>Projections available with no licence or after the trial ends.</summary>
    public const int FreeZones = 2;

    private readonly Config _config;
    private readonly Action<string> _log;

    public LicenseManager(Config config, Action<string> log)
    {
        _config = config;
        _log = log;

        // The trial clock starts the first time licensing is evaluated, so a fresh
        // install before any licence file exists still gets a full trial.
        _config.FirstRunUtc ??= DateTime.UtcNow;

        // Status is computed at construction, so it is valid from the first read.
        Reload();
    }

    public LicenseInfo? Info { get; private set; }
    public LicenseStatus Status { get; private set; } = LicenseStatus.None;

    /// <summary>Why a licence failed, for the settings window.</summary>
    public string Problem { get; private set; } = "";

    public static string LicensePath => Path.Combine(Path.GetDirectoryName(Config.Path)!, "license.key");

    /// <summary>
    /// Clears Problem and Info first so a rejected or removed licence leaves no fields from the
    /// previous one behind.
    /// </summary>
    public void Reload()
    {
        Problem = "";
        Info = null;

        // A missing or unreadable file both count as no licence, so the trial rules apply.
        var text = ReadLicenseFile();
        if (text is null)
        {
            Status = EvaluateTrial();
            _log($"licence: {StatusLine}");
            return;
        }

        if (!LicenseKey.TryParse(text, out var info, out var error))
        {
            Problem = error;
            Status = LicenseStatus.Invalid;
            _log($"licence rejected: {error}");
            return;
        }

        // An empty Machine means the key works on any PC; otherwise it must match this PC.
        if (!string.IsNullOrEmpty(info.Machine) && !MachineId.Matches(info.Machine))
        {
            Problem = "This licence was issued for a different machine.";
            Status = LicenseStatus.Invalid;
            _log("licence rejected: issued for a different machine");
            return;
        }

        Info = info;
        Status = Evaluate(info);
        _log($"licence: {StatusLine}");
    }

    /// <summary>
    /// Compares calendar dates in UTC, ignoring the time of day. Example: a key expiring on the
    /// 10th is Licensed through the 10th, in Grace from the 11th to the 24th (1 to 14 days
    /// overdue), and Expired from the 25th.
    /// </summary>
    private LicenseStatus Evaluate(LicenseInfo info)
    {
        if (info.Tier == LicenseTier.Perpetual || info.Expires is null)
        {
            return LicenseStatus.Licensed;
        }

        var overdue = DateTime.UtcNow.Date - info.Expires.Value.Date;
        if (overdue.TotalDays <= 0)
        {
            return LicenseStatus.Licensed;
        }

        return overdue.TotalDays <= GraceDays ? LicenseStatus.Grace : LicenseStatus.Expired;
    }

    private LicenseStatus EvaluateTrial()
    {
        // Also set in the constructor; this repeat keeps .Value below from ever reading null.
        _config.FirstRunUtc ??= DateTime.UtcNow;
        // The trial lasts TrialDays measured exactly from first run, to the second, unlike the
        // date-based subscription check.
        return DateTime.UtcNow - _config.FirstRunUtc.Value <= TimeSpan.FromDays(TrialDays)
            ? LicenseStatus.Trial
            : LicenseStatus.TrialExpired;
    }

    /// <summary>How many projections the app should offer right now.</summary>
    public int MaxZones => Status switch
    {
        LicenseStatus.Licensed => int.MaxValue,
        LicenseStatus.Trial => int.MaxValue,
        LicenseStatus.Grace => int.MaxValue,
        _ => Info?.MaxZones ?? FreeZones
    };

    /// <summary>True when the status is <c>None</c> or <c>Licensed</c>.</summary>
    public bool IsFullyLicensed => Status is LicenseStatus.None or LicenseStatus.Licensed;

    /// <summary>Whether the OSD should carry the TouchBridge watermark.</summary>
    public bool ShowWatermark => !IsFullyLicensed;

    /// <summary>Time left on the trial, or null once it has ended.</summary>
    public TimeSpan? TrialRemaining => Status switch
    {
        LicenseStatus.Trial when _config.FirstRunUtc is { } started
            => TimeSpan.FromDays(TrialDays) - (DateTime.UtcNow - started),
        _ => null
    };

    /// <summary>Days left before a subscription lapses into its free tier.</summary>
    public int? DaysRemaining => Status switch
    {
        LicenseStatus.Trial when _config.FirstRunUtc is { } start
            => Math.Max(0, TrialDays - (int)(DateTime.UtcNow - start).TotalDays),
        LicenseStatus.Grace when Info?.Expires is { } expires
            => Math.Max(0, GraceDays - (int)(DateTime.UtcNow.Date - expires.Date).TotalDays),
        LicenseStatus.Licensed when Info?.Expires is { } exp
            => Math.Max(0, (int)(exp.Date - DateTime.UtcNow.Date).TotalDays),
        _ => null
    };

    /// <summary>True once it is worth warning before the free tier arrives.</summary>
    public bool ShouldWarn => Status switch
    {
        LicenseStatus.Trial or LicenseStatus.Licensed => DaysRemaining is { } d && d <= GraceDays,
        LicenseStatus.None => false,
        _ => true
    };

    /// <summary>
    /// Text for the status line of the dialog and for the log; Invalid shows the rejection reason.
    /// </summary>
    public string StatusLine => Status switch
    {
        LicenseStatus.Licensed => Info?.Expires is null
            ? $"Licensed to {Info?.Customer} (perpetual)"
            : $"Licensed to {Info?.Customer} - renews in {DaysRemaining} day(s)",
        LicenseStatus.Trial => $"Trial - {DescribeTrialRemaining()} left",
        LicenseStatus.Grace => $"Subscription ended - {DaysRemaining} day(s) of grace left",
        LicenseStatus.Expired => $"Subscription ended - limited to {FreeZones} zones",
        LicenseStatus.TrialExpired => $"Trial ended - limited to {FreeZones} zones",
        LicenseStatus.Invalid => Problem,
        _ => $"Unlicensed - limited to {FreeZones} zones"
    };

    /// <summary>
    /// Trial time left, in a form that still says something useful with hours or
    /// minutes left.
    /// </summary>
    private string DescribeTrialRemaining()
    {
        // Null, or time already used up, falls through to "less than a minute" instead of a zero
        // or negative count.
        var remaining = TrialRemaining ?? TimeSpan.Zero;

        if (remaining <= TimeSpan.Zero)
        {
            return "less than a minute";
        }
        // Rounds up. Example: 90 minutes left shows "2 hour(s)", and 59.2 minutes shows "60
        // minute(s)". With TrialDays at 1, the days branch is never reached.
        if (remaining.TotalDays >= 2)
        {
            return $"{Math.Ceiling(remaining.TotalDays):0} days";
        }
        if (remaining.TotalHours >= 1)
        {
            return $"{Math.Ceiling(remaining.TotalHours):0} hour(s)";
        }
        // Never shows 0 minutes while any time remains.
        return $"{Math.Max(1, Math.Ceiling(remaining.TotalMinutes)):0} minute(s)";
    }

    /// <summary>Installs a licence key pasted in by the user.</summary>
    public bool Install(string keyText, out string error)
    {
        // Validates before writing, so a bad key never overwrites a licence file that already
        // works.
        if (!LicenseKey.TryParse(keyText, out var info, out error))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(info.Machine) && !MachineId.Matches(info.Machine))
        {
            // Shows both IDs so the user can see which machine the key was issued for.
            error = $"That licence is for machine {info.Machine}, but this one is {MachineId.Current}.";
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
            // Stores the trimmed text the user pasted, not a cleaned copy; Reload then parses it
            // again exactly as it would at startup.
            File.WriteAllText(LicensePath, keyText.Trim());
        }
        catch (Exception ex)
        {
            error = $"Could not save the licence: {ex.Message}";
            return false;
        }

        // Reload turns the saved key into Status and Info, which the dialog then reads.
        Reload();
        return true;
    }

    public void Remove()
    {
        try
        {
            // A delete failure is only logged; Reload still runs, so the status reflects whatever
            // file is left.
            if (File.Exists(LicensePath))
            {
                File.Delete(LicensePath);
            }
        }
        catch (Exception ex)
        {
            _log($"could not remove licence: {ex.Message}");
        }

        Reload();
    }

    /// <summary>
    /// Any read error returns null, so a locked or unreadable file is treated as if no licence were
    /// installed.
    /// </summary>
    private static string? ReadLicenseFile()
    {
        try
        {
            return File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// net48 has no ECDsa.ImportSubjectPublicKeyInfo. The key above is a P-256 SubjectPublicKeyInfo,
/// whose last 64 bytes are the point's X and Y.
/// </summary>
internal static class ECDsaKeyImport
{
    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, byte[] source, out int bytesRead)
    {
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = source.Skip(source.Length - 64).Take(32).ToArray(),
                Y = source.Skip(source.Length - 32).ToArray()
            }
        });
        bytesRead = source.Length;
    }
}
