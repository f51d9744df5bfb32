using System.Net.Http;
using System.Reflection;
using CalviNix.Core;

namespace CalviNix.App;

/// <summary>
/// The app's services, built once at start and handed to the windows. The main backend URL is a
/// setting (CALVINIX_API_URL) so that a run can point it at the stand-in server.
/// </summary>
public sealed class AppServices
{
    /// <summary>The production API.</summary>
    public const string ProductionBaseUrl = "https://calvinix.ru";

    /// <summary>Version of this build (major.minor.patch).</summary>
    public static string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The user's data folder: CALVINIX_DATA_DIR, else LocalApplicationData/CalviNix.</summary>
    public static string DefaultDataDir =>
        Environment.GetEnvironmentVariable("CALVINIX_DATA_DIR") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviNix");

    private AppServices(string dataDir, string mainBaseUrl, string? microphoneWav, WhisperModel localModel)
    {
        DataDir = dataDir;
        MainBaseUrl = mainBaseUrl.TrimEnd('/');
        Directory.CreateDirectory(dataDir);
        KeyValueStore = new FileKeyValueStore(Path.Combine(dataDir, "settings.json"));
        Settings = new ClientSettings(KeyValueStore);
        Tokens = new KeyValueTokenStore(new FileKeyValueStore(Path.Combine(dataDir, "account.json")));
        History = HistoryStore.File(Path.Combine(dataDir, "history.db"));
        Http = new HttpClient();
        Auth = new AuthClient(Http, MainBaseUrl);
        Subscriptions = new SubscriptionClient(Http, MainBaseUrl, Auth);
        Analytics = new AnalyticsService(Http, MainBaseUrl, Tokens, AppVersion);
        LocalModel = localModel;
        LocalModelPath = Path.Combine(dataDir, "models", localModel.FileName);
        Pipeline = new DictationPipeline(new SttClient(Http, () => Settings.EffectiveSystemPrompt),
            new BackendSelector(Http, MainBaseUrl), Tokens, new WhisperLocalRecognizer(LocalModelPath));
        Recorder = new AudioRecorder(microphoneWav);
        Updates = new UpdateService(Analytics);
    }

    /// <summary>
    /// Builds the services. Unset arguments come from the environment: CALVINIX_DATA_DIR,
    /// CALVINIX_API_URL (default <see cref="ProductionBaseUrl"/>), CALVINIX_MIC_WAV; the local model is
    /// <see cref="WhisperModel.Base"/>.
    /// </summary>
    public static AppServices Create(string? dataDir = null, string? mainBaseUrl = null, string? microphoneWav = null,
        WhisperModel? localModel = null) =>
        new(dataDir ?? DefaultDataDir,
            mainBaseUrl ?? (Environment.GetEnvironmentVariable("CALVINIX_API_URL") is { Length: > 0 } url ? url : ProductionBaseUrl),
            microphoneWav ?? Environment.GetEnvironmentVariable("CALVINIX_MIC_WAV"), localModel ?? WhisperModel.Base);

    public string DataDir { get; }
    public string MainBaseUrl { get; }
    public IKeyValueStore KeyValueStore { get; }
    public ClientSettings Settings { get; }
    public ITokenStore Tokens { get; }
    public HistoryStore History { get; }
    public HttpClient Http { get; }
    public AuthClient Auth { get; }
    public ISubscriptionClient Subscriptions { get; }
    public AnalyticsService Analytics { get; }
    public IDictationPipeline Pipeline { get; }
    public AudioRecorder Recorder { get; }
    public UpdateService Updates { get; }

    /// <summary>The local Whisper model offered for download.</summary>
    public WhisperModel LocalModel { get; }

    /// <summary>Where the local Whisper model lives once downloaded.</summary>
    public string LocalModelPath { get; }
}
