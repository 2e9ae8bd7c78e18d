/*
 * What each updater test runs on: a temporary folder, the registry stand-in pointed at a fresh file
 * there, the portal stand-in serving its portal/ subfolder with a client certificate registered for
 * the agent, the stand-in programs of stubs/bin on PATH with the service states kept in the folder,
 * and a log that keeps every line. Tests that use it share the registry and run one at a time.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Stubs.Portal;

namespace BelneVan.Adem.Agents.Updater.Tests;

/// <summary>
/// xUnit matches collection names within one test assembly, so this definition is the one the
/// updater tests' Registry collection uses.
/// </summary>
[CollectionDefinition("Registry", DisableParallelization = true)]
public sealed class RegistryCollection;

public sealed class Stage : IAsyncDisposable
{
    /// <summary>
    /// Create prefixes the seeded user id with this value and registers the portal's client
    /// certificate for it, so both sources of a subtenant id give this value.
    /// </summary>
    public const string Subtenant = "1001";
    /// <summary>
    /// Create writes this as the machine GUID, and the tests expect it as host-id in the appcast
    /// query.
    /// </summary>
    public const string HostId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    public const string AgentArea = @"SOFTWARE\BelneVan\Prisma Access Agent\DEM";
    public const string ConfigArea = @"SOFTWARE\BelneVan\DEM\Config";
    /// <summary>The start of an OLE compound file, which a Windows Installer package is.</summary>
    public static readonly byte[] Msi = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1, 2, 3];

    /// <summary>
    /// Runs once, before the first Stage is used. It climbs from the test output folder to the one
    /// holding Security.sln and puts that folder's stubs/bin first on PATH, joined with ':' as Unix
    /// separates PATH entries. If no ancestor holds the file, Parent ends up null and the loop
    /// throws.
    /// </summary>
    static Stage()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Join(directory.FullName, "Security.sln")))
            directory = directory.Parent;
        Environment.SetEnvironmentVariable("PATH", Path.Join(directory.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// A new folder for each Stage, so each test's registry file, services, portal files and
    /// downloads start empty.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("updater-").FullName;
    public string PortalFolder => Path.Join(Folder, "portal");
    public string DemDirectory => Path.Join(Folder, "dem");
    public string DownloadPath => Path.Join(DemDirectory, "Downloads");
    /// <summary>
    /// The tests treat the presence of this log as the sign that an installer launch happened; the
    /// launch tests find the msiexec command line in it.
    /// </summary>
    public string MsiLog => Path.Join(DemDirectory, "belnevan_dem_update_service-msiexec.log");
    public PortalServer Portal { get; private set; }
    public TestLog Log { get; } = new();

    /// <summary>
    /// The portal starts first because the registry values need its certificate path and password.
    /// BELNEVAN_REGISTRY_FILE is set before any Set call, so every value lands in this stage's
    /// registry file. Passing null as the environment leaves prisma-access-environment unwritten.
    /// </summary>
    public static async Task<Stage> Create(string environment = "prod")
    {
        var stage = new Stage();
        Directory.CreateDirectory(stage.PortalFolder);
        stage.Portal = await PortalServer.Start(stage.PortalFolder, Path.Join(stage.Folder, "certificates"), Subtenant);
        File.WriteAllText(Path.Join(stage.PortalFolder, "features.json"), """{"enabledFeatures":["adem","self-service"]}""");
        Environment.SetEnvironmentVariable("BELNEVAN_REGISTRY_FILE", Path.Join(stage.Folder, "registry.json"));
        Environment.SetEnvironmentVariable("BELNEVAN_SERVICES_DIR", Path.Join(stage.Folder, "services"));
        stage.Set(AgentArea, "agent-status", "enable");
        // The tests take the part before ':' as the subtenant id.
        stage.Set(AgentArea, "user-id", $"{Subtenant}:jdoe@example.com");
        stage.Set(AgentArea, "cc-id", stage.Portal.ClientCertificatePassword);
        if (environment is not null)
            stage.Set(AgentArea, "prisma-access-environment", environment);
        stage.Set(ConfigArea, "PrismaAccessAgentClientCertificateFilePath", stage.Portal.ClientCertificatePath);
        stage.Set(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid", HostId);
        return stage;
    }

    /// <summary>
    /// The portal stops before the folder it serves is deleted, and the variables are cleared so
    /// nothing later resolves into the removed folder.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Portal.DisposeAsync();
        Environment.SetEnvironmentVariable("BELNEVAN_REGISTRY_FILE", null);
        Environment.SetEnvironmentVariable("BELNEVAN_SERVICES_DIR", null);
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// An int is stored as a DWord and anything else as a string. For example, Set(ConfigArea,
    /// "PendingRebootForInstall", 1) writes a DWord, while the timestamp written next to it is a
    /// string.
    /// </summary>
    public void Set(string keyPath, string name, object value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    /// <summary>
    /// Null when either the key or the value is missing.
    /// </summary>
    public object Get(string keyPath, string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(keyPath);
        return key?.GetValue(name);
    }

    /// <summary>
    /// A new store on each read, so assertions see the registry values as they are at that moment.
    /// </summary>
    public IDemConfigProperties Config => new RegistryStore(RegistryHive.LocalMachine).DemConfig;

    /// <summary>
    /// The state sits in a file named after the agent service; while there is no such file the
    /// service counts as stopped.
    /// </summary>
    public string ServiceState => File.Exists(Path.Join(Folder, "services", AgentEnabledFeatures.AgentServiceName))
        ? File.ReadAllText(Path.Join(Folder, "services", AgentEnabledFeatures.AgentServiceName)).Trim()
        : "STOPPED";

    /// <summary>
    /// Puts the installers into the portal folder and lists them, in the given order, in its appcast.
    /// </summary>
    public void Publish(params (string Version, byte[] Installer)[] items)
    {
        // Each item links the installer on the HTTP portal URL and carries the lowercase hex
        // SHA-256 of its bytes. Items keep the caller's order, so tests can list versions out of
        // order.
        var entries = items.Select(item =>
        {
            var name = $"GlobalProtect_Autonomous_DEM_x64_v{item.Version}.msi";
            File.WriteAllBytes(Path.Join(PortalFolder, name), item.Installer);
            return $"""<item><sparkle:version>{item.Version}</sparkle:version><enclosure url="{Portal.HttpUrl}/{name}" checksum="{Convert.ToHexStringLower(SHA256.HashData(item.Installer))}" /></item>""";
        });
        File.WriteAllText(Path.Join(PortalFolder, "appcast.xml"),
            $"""<rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>{string.Concat(entries)}</channel></rss>""");
    }

    /// <summary>
    /// Appcast URLs use the portal's HTTP address, while the features and agent portal URLs use its
    /// HTTPS address. Create writes nothing under staging/, so after a switch to staging the
    /// features query fails.
    /// </summary>
    public IConfiguration Configuration(bool updaterEnabled) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
        ["RegistryHive"] = "LocalMachine",
        ["DemSubKeyPath"] = @"SOFTWARE\BelneVan\DEM",
        ["UpdaterEnabled"] = updaterEnabled.ToString(),
        ["DownloadPath"] = DownloadPath,
        ["Period"] = "01:00:00",
        ["DefaultPrismaAccessEnvironment"] = "prod",
        ["PrismaAccessEnvironments:prod:AppcastUrl"] = $"{Portal.HttpUrl}/appcast.xml",
        ["PrismaAccessEnvironments:prod:FeaturesUrl"] = $"{Portal.HttpsUrl}/features.json",
        ["PrismaAccessEnvironments:prod:AgentPortalUrl"] = $"{Portal.HttpsUrl}/prod/",
        ["PrismaAccessEnvironments:staging:AppcastUrl"] = $"{Portal.HttpUrl}/staging/appcast.xml",
        ["PrismaAccessEnvironments:staging:FeaturesUrl"] = $"{Portal.HttpsUrl}/staging/features.json",
        ["PrismaAccessEnvironments:staging:AgentPortalUrl"] = $"{Portal.HttpsUrl}/staging/",
    }).Build();

    /// <summary>
    /// Builds the providers in dependency order: the certificate provider needs the user id
    /// provider, and the subtenant provider needs both. The out parameters hand callers those same
    /// instances.
    /// </summary>
    public SubtenantIdProvider SubtenantIdProvider(out CertificateProvider certificateProvider, out UserIdProvider userIdProvider)
    {
        userIdProvider = new UserIdProvider(Log.For<UserIdProvider>());
        certificateProvider = new CertificateProvider(Log.For<CertificateProvider>(), userIdProvider);
        return new SubtenantIdProvider(Log.For<SubtenantIdProvider>(), userIdProvider, certificateProvider);
    }

    /// <summary>
    /// Runs AgentUpdater.Start, built as the program builds it, while <paramref name="during"/> runs.
    /// </summary>
    public async Task Running(IConfiguration configuration, Func<Task> during)
    {
        var env = ExecutionEnvironment.FromConfiguration(configuration);
        var subtenantIdProvider = SubtenantIdProvider(out var certificateProvider, out var userIdProvider);
        var updater = new AgentUpdater(Log.For<AgentUpdater>(), env, new InstallerLauncher(Log.For<InstallerLauncher>(), env),
            userIdProvider, certificateProvider, subtenantIdProvider, new HostIdProvider(Log.For<HostIdProvider>()), configuration);
        using var stopping = new CancellationTokenSource();
        // Start is begun without awaiting it, so during runs while the updater jobs run.
        var start = updater.Start(stopping.Token);
        try
        {
            await during();
        }
        finally
        {
            // Cancelled in finally, so the updater stops even when during throws; awaiting start
            // then surfaces any exception Start ended with.
            stopping.Cancel();
            await start;
            // Work that Start began (a features query, a service control) ends on its own: wait until the log is quiet.
            for (int lines = -1, round = 0; lines != Log.Count && round < 20; round++)
            {
                lines = Log.Count;
                await Task.Delay(300);
            }
        }
    }

    /// <summary>
    /// Runs AgentUpdater.Update on this stage's portal, as installed version <paramref name="current"/>.
    /// </summary>
    public Task<bool> Update(string current = "6.3.0", string subtenantId = Subtenant, bool updaterEnabled = true, Action<ILogger, string> verifier = null)
    {
        // Update is called directly, without Start, so the download folder is created here.
        Directory.CreateDirectory(DownloadPath);
        var env = new ExecutionEnvironment(DemDirectory, DemDirectory, RegistryHive.LocalMachine, @"SOFTWARE\BelneVan\DEM", updaterEnabled,
            new AgentUpdaterConfiguration($"{Portal.HttpUrl}/appcast.xml", DownloadPath, TimeSpan.FromHours(1), TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), $"{Portal.HttpsUrl}/features.json", $"{Portal.HttpsUrl}/prod/"));
        // A null verifier is passed on as it is. With it, the first UpdateTests theory expects the
        // signer check's stack trace in the log, while other tests pass a verifier of their own.
        return AgentUpdater.Update(Log.For<AgentUpdater>(), env, subtenantId, HostId, new AgentFeatureSet(true),
            new InstallerLauncher(Log.For<InstallerLauncher>(), env), CancellationToken.None,
            InstallationDetails.Create(Version.Parse(current), new AgentFeatureSet(true)), verifier);
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds or time runs out, then asserts once more, so a
    /// condition that turns true at the deadline still passes.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end)
            await Task.Delay(100);
        Assert.True(condition(), $"Not reached within {seconds} s.");
    }
}

public sealed class TestLog
{
    /// <summary>
    /// A concurrent queue, because loggers handed out by For can write from the updater's tasks and
    /// the test at the same time.
    /// </summary>
    private readonly ConcurrentQueue<string> lines = new();

    public string Text => string.Join("\n", lines);

    /// <summary>
    /// Running compares successive counts to tell when logging has stopped.
    /// </summary>
    public int Count => lines.Count;

    public ILogger<T> For<T>() => new LineLogger<T>(lines);

    private sealed class LineLogger<T>(ConcurrentQueue<string> lines) : ILogger<T>
    {
        /// <summary>
        /// Scopes are not recorded; callers get no scope object to dispose.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Each line holds the level, the message and the exception's text with its stack trace,
        /// which tests search for method names. With no exception the line ends in a space.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            lines.Enqueue($"{logLevel}: {formatter(state, exception)} {exception}");
    }
}
