// Stand-in for the CalviNix server: the in-memory state behind its routes (users, tokens, codes,
// payments, analytics). Nothing is charged: only a test's own call marks a payment paid.
using System.Security.Cryptography;

namespace CalviNix.StubServer;

/// <summary>A user of the stand-in.</summary>
public sealed class StubUser
{
    public long Id { get; init; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public double Balance { get; set; }
    public StubSubscription? Subscription { get; set; }
    public HashSet<string> Providers { get; } = new();
    public HashSet<string> Channels { get; } = new();
    public List<StubReceipt> Receipts { get; } = new();
    public StubOffer? Offer { get; set; }
    public bool RetentionAccepted { get; set; }
    public bool Deleted { get; set; }
}

/// <summary>A paid plan with its daily and period usage caps (in tokens).</summary>
public sealed class StubSubscription
{
    public required string Plan { get; init; }
    public bool AutoRenew { get; set; }
    public DateTimeOffset ExpiresAt { get; init; }
    public double DailyUsed { get; set; }
    public double DailyLimit { get; init; }
    public double PeriodUsed { get; set; }
    public double PeriodLimit { get; init; }
    public DateTimeOffset DailyResetAt { get; set; }
    public DateTimeOffset PeriodResetAt { get; init; }
    public int NextChargeDiscount { get; set; }

    public bool IsActive(DateTimeOffset now) => ExpiresAt > now;
}

public sealed record StubReceipt(long Id, string Plan, double AmountRub, DateTimeOffset PaidAt);

public sealed record StubOffer(int Percent, DateTimeOffset ExpiresAt, bool Winback);

public sealed record StubPayment(string Id, long UserId, string Plan, double AmountRub, int DiscountPercent, bool AutoRenew, int Days)
{
    public bool Paid { get; set; }
}

public sealed record StubPlan(string Id, int PriceRub, int Days, string Label);

/// <summary>All state of the stand-in; every member is used under <see cref="Lock"/>.</summary>
public sealed class StubState
{
    public object Lock { get; } = new();

    /// <summary>The server's catalog, in rubles.</summary>
    public static readonly IReadOnlyList<StubPlan> Plans = new[]
    {
        new StubPlan("premium_weekly", 390, 7, "Неделя"),
        new StubPlan("premium_monthly", 790, 30, "Месяц"),
        new StubPlan("premium_3months", 1990, 90, "3 месяца"),
        new StubPlan("premium_yearly", 5990, 365, "Год"),
    };

    /// <summary>Tokens a subscription may spend a day; the period cap is thirty days of them.</summary>
    public const double DailyLimitTokens = 20000;

    /// <summary>Tokens one second of audio costs.</summary>
    public const double TokensPerAudioSecond = 100;

    /// <summary>The number a user calls to sign in by call.</summary>
    public const string CallVerifyNumber = "78005553535";

    public List<StubUser> Users { get; } = new();
    public Dictionary<string, long> Tokens { get; } = new();
    public Dictionary<string, string> Codes { get; } = new();
    public Dictionary<string, string> LastCode { get; } = new();
    public HashSet<string> BotStarted { get; } = new();
    public HashSet<string> Called { get; } = new();
    public Dictionary<string, (string Email, bool Verified)> EmailPolls { get; } = new();
    public Dictionary<string, string> YandexCodes { get; } = new();
    public Dictionary<string, StubPayment> Payments { get; } = new();
    public StubPayment? LastPayment { get; set; }
    public Dictionary<string, int> Promos { get; } = new(StringComparer.OrdinalIgnoreCase) { ["START20"] = 20 };
    public Dictionary<string, int> OnboardingTries { get; } = new();
    public List<string> Events { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> RenewalReports { get; } = new();
    public string MinWindowsVersion { get; set; } = "0.0.0";
    public bool SmsDown { get; set; }
    public string? AssignedSttUrl { get; set; }

    /// <summary>How many of the next recognition requests answer 503, as a failing STT server would.</summary>
    public int SttFailures { get; set; }
    public Dictionary<string, object> OnboardingOffer { get; set; } = new()
    {
        ["enabled"] = false, ["variant"] = "intro", ["intro_enabled"] = false, ["intro_price_rub"] = 1,
        ["intro_days"] = 3, ["intro_plan"] = "premium_monthly", ["renewal_rub"] = 790,
    };

    private long _nextId = 1000;

    public static string Random(int digits) =>
        string.Concat(Enumerable.Range(0, digits).Select(_ => RandomNumberGenerator.GetInt32(10)));

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The user with this phone, e-mail or provider key, created when missing.</summary>
    public (StubUser User, bool IsNew) GetOrCreate(Func<StubUser, bool> match, Action<StubUser> init)
    {
        var u = Users.FirstOrDefault(x => !x.Deleted && match(x));
        if (u is not null) return (u, false);
        u = new StubUser { Id = ++_nextId };
        init(u);
        Users.Add(u);
        return (u, true);
    }

    public string IssueToken(StubUser u)
    {
        var t = NewToken();
        Tokens[t] = u.Id;
        return t;
    }

    public StubUser? ByToken(string? bearer) =>
        bearer is not null && Tokens.TryGetValue(bearer, out var id) ? Users.FirstOrDefault(u => u.Id == id && !u.Deleted) : null;

    /// <summary>Makes a one-time code for <paramref name="to"/> and prints it, as a gateway would deliver it.</summary>
    public string SendCode(string to, string channel)
    {
        var code = Random(6);
        Codes[to] = code;
        LastCode[to] = code;
        Console.WriteLine($"[{channel}] {to}: код входа {code}");
        return code;
    }

    /// <summary>Activates the paid plan of a payment.</summary>
    public void Activate(StubPayment p, DateTimeOffset now)
    {
        var u = Users.First(x => x.Id == p.UserId);
        p.Paid = true;
        u.Subscription = new StubSubscription
        {
            Plan = p.Plan,
            AutoRenew = p.AutoRenew,
            ExpiresAt = now.AddDays(p.Days),
            DailyLimit = DailyLimitTokens,
            PeriodLimit = DailyLimitTokens * 30,
            DailyResetAt = now.Date.AddDays(1),
            PeriodResetAt = now.AddDays(Math.Min(30, p.Days)),
        };
        u.Offer = null;
        u.RetentionAccepted = false;
        u.Receipts.Add(new StubReceipt(u.Receipts.Count + 1, p.Plan, p.AmountRub, now));
    }
}
