using System.Net.Http.Json;
using System.Text.Json;
using CalviNix.Core;
using CalviNix.StubServer;
using Microsoft.AspNetCore.Builder;

namespace CalviNix.Core.Tests;

/// <summary>The stand-in server on a free loopback port, with the steps a user takes outside the app.</summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    private long _phone = 9001000000;

    public string Url { get; private set; } = "";
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        _app = StubHost.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A phone number no other test uses.</summary>
    public string NewPhone() => "+7" + Interlocked.Increment(ref _phone);

    public async Task<string> LastCodeAsync(string to) =>
        (await Http.GetFromJsonAsync<JsonElement>($"{Url}/stub/codes/last?to={Uri.EscapeDataString(to)}")).GetProperty("code").GetString()!;

    public async Task PostAsync(string pathAndQuery, string? bearer = null, object? body = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url + pathAndQuery) { Content = JsonContent.Create(body ?? new { }) };
        if (bearer is not null) req.Headers.Authorization = new("Bearer", bearer);
        (await Http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>Signs a new phone user in through the SMS code, as the app does.</summary>
    public async Task<(string Token, VerifyResult Result)> SignInAsync()
    {
        var auth = new AuthClient(Http, Url);
        var phone = NewPhone();
        await auth.RequestCodeAsync(phone, "dev-1");
        var r = await auth.VerifyAsync(phone, await LastCodeAsync(phone));
        return (r.AccessToken, r);
    }

    /// <summary>Buys a plan for the user and pays it through the stand-in's own test call.</summary>
    public async Task PayAsync(string token, string plan = "premium_monthly")
    {
        await new SubscriptionClient(Http, Url, new AuthClient(Http, Url)).CreateAsync(token, plan, autoRenew: true);
        await PostAsync("/stub/payments/last/pay");
    }

    public static AudioClip Speech()
    {
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "speech.wav"));
        return new AudioClip(bytes, (bytes.Length - 44) / 32000.0, -3f);
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServerFixture>
{
}
