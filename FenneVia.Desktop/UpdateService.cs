using System;
using System.Threading.Tasks;
using FenneVia.Core;
using Velopack;

namespace FenneVia.Desktop;

/// <summary>
/// Checks the update feed, downloads a newer version and installs it when the app closes, or at
/// once on request. Only an installed app can update itself; elsewhere the state is Disabled.
/// </summary>
public sealed class UpdateCoordinator
{
    private readonly UpdateManager _manager = new(Globals.UpdateFeedUrl);
    private VelopackAsset? _ready;

    public UpdateState State { get; private set; } = new(UpdateStatus.Idle);

    /// <summary>Raised on any thread.</summary>
    public event Action<UpdateState>? StateChanged;

    private void Set(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>Looks for a newer version and downloads it. A failed automatic check goes back to
    /// Idle quietly; a manual one shows the error.</summary>
    public async Task CheckAsync(bool manual)
    {
        if (!_manager.IsInstalled)
        {
            Set(new UpdateState(UpdateStatus.Disabled));
            return;
        }
        if (State.Status is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Ready) return;
        Set(new UpdateState(UpdateStatus.Checking));
        try
        {
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null)
            {
                Set(new UpdateState(UpdateStatus.UpToDate));
                return;
            }
            var version = info.TargetFullRelease.Version.ToString();
            Set(new UpdateState(UpdateStatus.Downloading, version));
            await _manager.DownloadUpdatesAsync(info, percent => Set(new UpdateState(UpdateStatus.Downloading, version, percent)));
            _ready = info.TargetFullRelease;
            Set(new UpdateState(UpdateStatus.Ready, version));
        }
        catch (Exception e)
        {
            Set(manual ? new UpdateState(UpdateStatus.Error, Message: e.Message) : new UpdateState(UpdateStatus.Idle));
        }
    }

    /// <summary>Closes the app, installs the downloaded version and starts it again.</summary>
    public void InstallNow()
    {
        if (_ready is not null) _manager.ApplyUpdatesAndRestart(_ready);
    }

    /// <summary>Installs a downloaded version once the app has closed.</summary>
    internal void InstallOnExit()
    {
        if (_ready is not null) _manager.WaitExitThenApplyUpdates(_ready, silent: true, restart: false);
    }
}

public static class UpdateService
{
    private static UpdateCoordinator? _coordinator;

    /// <summary>Built on first use, never before RunHooks: Velopack's UpdateManager needs the hooks run.</summary>
    public static UpdateCoordinator Coordinator => _coordinator ??= new();

    /// <summary>Runs Velopack's install and uninstall hooks, which may end the process; it comes
    /// before anything else, the Coordinator included.</summary>
    public static void RunHooks() => VelopackApp.Build().Run();

    /// <summary>Checks for updates in the background.</summary>
    public static void Start() => _ = Coordinator.CheckAsync(manual: false);

    public static void OnAppExit() => Coordinator.InstallOnExit();
}
