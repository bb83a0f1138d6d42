// The MauiProgram part of an app, on the phone stand-in: registers the library, dispatches one
// command to the URL given on the command line, and prints what became of it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using Shiny;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.CommandProcessing;
using TELTATRO.MobileInfrastructure.Configuration;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.Identity;
using TELTATRO.MobileInfrastructure.Logging;
using TELTATRO.MobileInfrastructure.OfflineData;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;
using TELTATRO.MobileInfrastructure.OfflineData.ServiceExtensions;
using TELTATRO.MobileInfrastructure.ServiceExtensions;

var baseURL = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var phone = Stubs.Phone.Install(Directory.CreateTempSubdirectory("mobile-infrastructure-example").FullName);

var builder = MauiApp.CreateBuilder();
phone.Register(builder.Services);
builder.Services.AddRuntimeHttpClientsForServices("Commands", "DeviceAuth");
builder.Services.AddNetworkStatusMonitoring();
builder.Services.AddMobileInfrastructure();

// The app's share. The log store reports its own housekeeping to a logger with no store, which
// drops it, so that the store and MauiErrorLogger need not resolve each other.
builder.Services.AddSingleton<IOfflineLogStore>(sp => new SQLiteOfflineLogStore(
    Path.Combine(FileSystem.AppDataDirectory, StorageConstants.LogDatabase),
    new MauiErrorLogger(null),
    () => sp.GetRequiredService<IDeviceRegistrationManager>()));
builder.Services.AddSingleton<IErrorLogger, MauiErrorLogger>();
builder.Services.AddSingleton<IDeviceRegistrationManager>(sp => new DeviceRegistrationManager(
    sp.GetRequiredService<IRuntimeHttpClientFactory>(), sp.GetRequiredService<ISecureStorage>(), "DeviceAuth"));
builder.Services.AddSingleton<UnifiedCommandProcessor>();
builder.Services.AddSingleton<ICommandQueueProcessor>(sp => sp.GetRequiredService<UnifiedCommandProcessor>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<UnifiedCommandProcessor>());

var app = builder.Build();
foreach (var startupTask in app.Services.GetServices<IShinyStartupTask>())
    startupTask.Start();

app.Services.GetRequiredService<IRuntimeHttpClientFactory>().ConfigureClient("Commands", baseURL, AuthenticationType.None);

var result = await app.Services.GetRequiredService<ICommandDispatcher>()
    .Send("DEMO", "Commands", "CreateNote", "notes", new { Text = "Hello from the example" });
Console.WriteLine($"Command: {result.Status} (HTTP {result.HttpStatusCode?.ToString() ?? "none"})");

// Log entries are written in the background.
await Task.Delay(1000);
Console.WriteLine($"Queued commands: {await app.Services.GetRequiredService<IOfflineCommandQueue>().GetPendingCount()}");
Console.WriteLine($"Log entries: {await app.Services.GetRequiredService<IOfflineLogStore>().GetCount()}");
