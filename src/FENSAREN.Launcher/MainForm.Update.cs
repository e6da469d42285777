using System.ComponentModel;
using System.Diagnostics;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Core.Update;
using FENSAREN.Launcher.Install;

namespace FENSAREN.Launcher.App;

// Self-update: download, swap, start the new launcher and wait for its handshake.
internal sealed partial class MainForm
{
    /// <summary>
    /// Installs <paramref name="offer"/>: downloads and verifies it beside this exe (with progress), swaps it in,
    /// starts the new launcher with a handshake token and waits until it signals that its window is up, then closes
    /// this window. When the new launcher does not start, it is stopped, the previous one is put back and the
    /// release is held back (<see cref="UpdateBackoff"/>).
    /// </summary>
    private async Task UpdateNowAsync(LauncherUpdater updater, UpdateOffer offer, CancellationToken ct)
    {
        // The swap and the restart both need this exe's own path, so an unknown path stops before
        // anything is downloaded.
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("The launcher's own path is unknown.");
        string folder = Path.GetDirectoryName(exe)!;
        // A failure anywhere stops further automatic checks in this session.
        _updateFailedThisSession = true;

        Log($"[update] downloading FENSAREN {offer.NewVersion} from {offer.DownloadUri} ...");
        var progress = new Progress<DownloadProgress>(p => ShowUpdateDownload(offer.NewVersion, p));
        // The Progress was created on the UI thread, so its reports come back to the UI thread
        // while the download runs on the pool.
        string download = await Task.Run(() => updater.DownloadAsync(offer, folder, progress, ct), ct);
        Log($"[update] FENSAREN {offer.NewVersion} downloaded and verified (SHA-256 {offer.File.Sha256}).");

        _play.Caption = "UPDATING...";
        _progress.Indeterminate = true;
        SetStatus($"Installing FENSAREN {offer.NewVersion}...", StatusKind.Info);
        // From here on, exe is the new version; the old one is kept at swap.OldExe so a failed
        // start can put it back.
        SwapResult swap = SelfUpdateSwap.Apply(exe, download);
        Log($"[update] {swap.InstalledExe} is now FENSAREN {offer.NewVersion}; the previous one waits as {swap.OldExe}.");

        // The handle is created before the new launcher starts, so a signal it sends early is not
        // lost.
        string token = UpdateHandshake.NewToken();
        using EventWaitHandle started = UpdateHandshake.Create(token);
        Process process;
        try
        {
            process = SetupProcesses.StartUpdatedCopy(exe, LauncherInfo.Version, token);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException or ArgumentException)
        {
            Log($"[update] FENSAREN {offer.NewVersion} could not be started: {ex.Message}", error: true);
            RollBackFailedUpdate(exe, offer, swap.OldExe);
            _finalStatus = ($"The update to FENSAREN {offer.NewVersion} could not start; FENSAREN {LauncherInfo.Version} stays.", StatusKind.Error);
            if (_closeAfterUpdate)
                BeginInvoke(new Action(Close));
            return;
        }

        using (process)
        {
            var wait = new SwapWait(exe, offer, process, started);
            // Set before the await so that OnFormClosing can settle the update while this method
            // waits.
            _swapWait = wait;
            Log($"[update] started FENSAREN {offer.NewVersion}; waiting for it to show its window ...");
            SetStatus($"Starting FENSAREN {offer.NewVersion}...", StatusKind.Info);
            // The wait runs on the pool so the window stays responsive; it also ends when the new
            // process exits.
            bool waited = await Task.Run(() => UpdateHandshake.Wait(started, () => process.HasExited, UpdateHandshake.Timeout));
            // OnFormClosing has already stopped the process or rolled back as needed; touching the
            // swap again here would repeat that.
            if (wait.ResolvedByClose)
                return; // this window closed meanwhile and settled the update (OnFormClosing)
            _swapWait = null;

            if (UpdateHandshake.Confirmed(waited, started))
            {
                // Only a confirmed start re-enables the automatic checks.
                _updateFailedThisSession = false;
                Log($"[update] FENSAREN {offer.NewVersion} is running; this window closes.");
                _finalStatus = ($"FENSAREN {offer.NewVersion} is running.", StatusKind.Good);
                BeginInvoke(new Action(Close));
                return;
            }

            // ExitCode is read only after exit; reading it earlier throws.
            bool exited = process.HasExited;
            string failure = UpdateHandshake.FailureMessage(offer.NewVersion, exited, exited ? process.ExitCode : null);
            Log("[update] " + failure, error: true);
            StopNewLauncher(process);
            RollBackFailedUpdate(exe, offer, swap.OldExe);
            _finalStatus = (failure + $" FENSAREN {LauncherInfo.Version} stays.", StatusKind.Error);
        }

        // A user close that was postponed while waiting is carried out now.
        if (_closeAfterUpdate)
            BeginInvoke(new Action(Close));
    }
}
