// Stand-in for the phone (a plain stand-in, not a rebuilt device): MAUI's NuGet packages on plain
// net10.0 carry no platform code, so this class installs itself as MAUI's file system, app info,
// secure storage and connectivity, gives MAUI a dispatcher that runs work on the caller's thread,
// keeps preferences in memory, and stands in for Shiny's geofence and notification device side.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Shiny;
using Shiny.Locations;
using Shiny.Notifications;

namespace Stubs;

public sealed class Phone : IFileSystem, IAppInfo, ISecureStorage, IConnectivity
{
    /// <summary>
    /// Values live only in this dictionary, unencrypted and lost when the process ends, unlike
    /// MAUI's SecureStorage, which keeps them encrypted in the platform keychain or keystore.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _secureValues = new();
    private NetworkAccess _networkAccess = NetworkAccess.Internet;

    private Phone(string dataFolder)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "AppData")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "Cache")).FullName;
    }

    public MemoryPreferences Preferences { get; } = new();
    public PhoneGeofenceManager Geofences { get; } = new();
    public PhoneNotificationManager Notifications { get; } = new();

    /// <summary>
    /// Installs a new phone, with its storage in dataFolder, as MAUI's current device.
    /// </summary>
    public static Phone Install(string dataFolder)
    {
        var phone = new Phone(dataFolder);
        SetInternal(typeof(FileSystem), "SetCurrent", phone);
        SetInternal(typeof(AppInfo), "SetCurrent", phone);
        SetInternal(typeof(SecureStorage), "SetDefault", phone);
        SetInternal(typeof(Connectivity), "SetCurrent", phone);
        DispatcherProvider.SetCurrent(new CallerThreadDispatcher());
        return phone;
    }

    /// <summary>
    /// Registers what a phone gives an app's service container.
    /// </summary>
    public IServiceCollection Register(IServiceCollection services) => services
        .AddSingleton<IPreferences>(Preferences)
        .AddSingleton<ISecureStorage>(this)
        .AddSingleton<IConnectivity>(this)
        .AddSingleton<IGeofenceManager>(Geofences)
        .AddSingleton<INotificationManager>(Notifications);

    private static void SetInternal(Type type, string methodName, object implementation)
        => type.GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    public string AppDataDirectory { get; }
    public string CacheDirectory { get; }
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    private static AssemblyName EntryAssemblyName => (Assembly.GetEntryAssembly() ?? typeof(Phone).Assembly).GetName();
    public string PackageName => EntryAssemblyName.Name;
    public string Name => EntryAssemblyName.Name;
    public Version Version => EntryAssemblyName.Version ?? new Version(1, 0);
    public string VersionString => Version.ToString();
    public string BuildString => Version.Build.ToString();
    public AppTheme RequestedTheme => AppTheme.Unspecified;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// This does nothing here, whereas MAUI's AppInfo opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() { }

    public Task<string> GetAsync(string key) => Task.FromResult(_secureValues.TryGetValue(key, out var value) ? value : null);
    public Task SetAsync(string key, string value) { _secureValues[key] = value; return Task.CompletedTask; }
    public bool Remove(string key) => _secureValues.TryRemove(key, out _);
    public void RemoveAll() => _secureValues.Clear();

    public IEnumerable<ConnectionProfile> ConnectionProfiles => [];
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    /// <summary>
    /// The network the phone reports; a change raises ConnectivityChanged.
    /// </summary>
    public NetworkAccess NetworkAccess
    {
        get => _networkAccess;
        set
        {
            if (_networkAccess == value)
                return;
            _networkAccess = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
        }
    }
}

/// <summary>
/// Values are held in memory and vanish when the process exits, unlike MAUI's Preferences, which
/// persist them to platform storage.
/// </summary>
public sealed class MemoryPreferences : IPreferences
{
    private readonly ConcurrentDictionary<(string, string), object> _values = new();

    public bool ContainsKey(string key, string sharedName = null) => _values.ContainsKey((sharedName, key));
    public void Remove(string key, string sharedName = null) => _values.TryRemove((sharedName, key), out _);
    public void Clear(string sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.Item1 == sharedName))
            _values.TryRemove(key, out _);
    }
    public void Set<T>(string key, T value, string sharedName = null) => _values[(sharedName, key)] = value;
    public T Get<T>(string key, T defaultValue, string sharedName = null)
        => _values.TryGetValue((sharedName, key), out var value) ? (T)value : defaultValue;
}

/// <summary>
/// Runs dispatched work at once on the caller's thread, and delayed work on a timer.
/// </summary>
public sealed class CallerThreadDispatcher : IDispatcherProvider, IDispatcher
{
    public IDispatcher GetForCurrentThread() => this;
    /// <summary>
    /// This is always false, and Dispatch runs the action at once on the caller's thread, unlike
    /// MAUI's dispatcher, which marshals work onto the UI thread when called from another thread.
    /// </summary>
    public bool IsDispatchRequired => false;
    public bool Dispatch(Action action) { action(); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }
    public IDispatcherTimer CreateTimer() => new Timer();

    private sealed class Timer : IDispatcherTimer
    {
        private System.Threading.Timer _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler Tick;
        public void Start() => _timer ??= new System.Threading.Timer(_ =>
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>
/// Keeps the regions the app monitors, as a phone's geofence service would.
/// </summary>
public sealed class PhoneGeofenceManager : IGeofenceManager
{
    private readonly ConcurrentDictionary<string, GeofenceRegion> _regions = new();

    /// <summary>
    /// This only records the region; Shiny's geofence manager also registers it with the platform,
    /// and here no status change ever reaches an IGeofenceDelegate.
    /// </summary>
    public Task StartMonitoring(GeofenceRegion region) { _regions[region.Identifier] = region; return Task.CompletedTask; }
    public Task StopMonitoring(string identifier) { _regions.TryRemove(identifier, out _); return Task.CompletedTask; }
    public IList<GeofenceRegion> GetMonitorRegions() => _regions.Values.ToList();
}

/// <summary>
/// Keeps the channels and the notifications the app sends; access is always available.
/// </summary>
public sealed class PhoneNotificationManager : INotificationManager
{
    private readonly ConcurrentDictionary<string, Channel> _channels = new();
    private readonly List<Notification> _sent = new();
    private int _lastId;

    public IReadOnlyList<Notification> Sent { get { lock (_sent) return _sent.ToList(); } }

    /// <summary>
    /// This always answers Available without asking, where Shiny asks the user for notification
    /// permission on the device.
    /// </summary>
    public Task<AccessState> RequestAccess(AccessRequestFlags flags = AccessRequestFlags.None) => Task.FromResult(AccessState.Available);

    public Task Send(Notification notification)
    {
        lock (_sent)
        {
            if (notification.Id == 0) notification.Id = ++_lastId;
            _sent.Add(notification);
        }
        return Task.CompletedTask;
    }

    public Task<Notification> GetNotification(int notificationId) => Task.FromResult(Sent.FirstOrDefault(n => n.Id == notificationId));
    public Task<IList<Notification>> GetPendingNotifications()
        => Task.FromResult<IList<Notification>>(Sent.Where(n => n.ScheduleDate > DateTimeOffset.Now).ToList());
    public Task Cancel(int id) { lock (_sent) _sent.RemoveAll(n => n.Id == id); return Task.CompletedTask; }
    public Task Cancel(CancelScope cancelScope = CancelScope.All) { lock (_sent) _sent.Clear(); return Task.CompletedTask; }

    public void AddChannel(Channel channel) => _channels[channel.Identifier] = channel;
    public void RemoveChannel(string channelId) => _channels.TryRemove(channelId, out _);
    public void ClearChannels() => _channels.Clear();
    public Channel? GetChannel(string channelId) => _channels.GetValueOrDefault(channelId);
    public IList<Channel> GetChannels() => _channels.Values.ToList();
}
