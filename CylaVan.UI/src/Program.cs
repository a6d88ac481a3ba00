/*
 * Runs a WPF collector window, either standalone when there are no arguments or under an
 * installed-collector context parsed from the command line. Inside the window it drives a capture
 * session: it launches a lab fixture process, a capture host child and, when a profile is loaded,
 * an uploader child. Each child gets a pipe nonce over redirected standard input and then talks
 * over a SessionPipe. Every async reader and policy watcher holds the epoch issued by
 * CaptureSession, so results from a session that has since stopped are dropped. Stop is the shared
 * teardown path that the watchdog, policy checks and pipe readers all call on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ralbevia.Foundation;
using CylaVan.Windows;
using CylaVan.Core;
using CylaVan.Installer;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CylaVan.UI;

public static class Program
{
    /// <summary>
    /// WPF's Application and windows need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Without arguments the window has no installation context, so no profile is loaded
            // and LaunchChild appends no installation arguments.
            if (args.Length == 0)
            {
                new Application().Run(new CollectorWindow());
                return;
            }
            // The "--installation" marker must be followed by exactly seven values; args[1..]
            // hands those seven to InstalledCollectorContext.Parse.
            if (args.Length != 8 || args[0] != "--installation")
                throw new InvalidDataException("collector_runtime_arguments");
            var context = InstalledCollectorContext.Parse(args[1..]);
            // The process exit code is whatever RunComponentWindows returns for component "UI";
            // the callback itself returns 0 once the window closes.
            Environment.ExitCode = NativeCollectorLauncher.RunComponentWindows(context, "UI",
                () =>
                {
                    new Application().Run(new CollectorWindow(context));
                    return 0;
                });
        }
        catch
        {
            // Any exception, including rejected arguments, ends with exit code 3 and a message
            // box.
            Environment.ExitCode = 3;
            MessageBox.Show("Collector nije pokrenut. Provjerite instalaciju i pauzu nakon nadogradnje.");
        }
    }
}

internal sealed partial class CollectorWindow : Window
{
    /// <summary>
    /// The lab fixture process outlives Stop; it is killed only on window close, before a relaunch
    /// in Start, or in Start's failure handlers.
    /// </summary>
    private Process? fixture;
    /// <summary>
    /// A non-null host is what arms the watchdog's heartbeat and policy checks.
    /// </summary>
    private Process? host;
    private Process? uploader;
    private SessionPipe? capturePipe;
    private SessionPipe? uploadPipe;
    private CancellationTokenSource? cancellation;
    private RecordingSession? recording;
    private CollectorProfile? profile;
    private string? profilePath;
    private bool invalidProfile;
    private readonly InstalledCollectorContext? installation;
    /// <summary>
    /// Stopwatch timestamp compared against a 3-second limit by the watchdog.
    /// </summary>
    private long lastHeartbeat;

    internal CollectorWindow(InstalledCollectorContext? context = null)
    {
        installation = context;
        Title = "RALBEVIA Collector — sintetički laboratorij";
        Width = 740; Height = 610; MinWidth = 520; MinHeight = 440;
        var root = new DockPanel { Margin = new Thickness(20) };
        var controls = new StackPanel();
        controls.Children.Add(new TextBlock { Text = "RALBEVIA Collector", FontSize = 26 });
        controls.Children.Add(new TextBlock { Text = "Samo RALBEVIA Lab • bez slika i vrijednosti polja", Margin = new Thickness(0, 8, 0, 12) });
        controls.Children.Add(mode);
        controls.Children.Add(status);
        controls.Children.Add(transfer);
        controls.Children.Add(policyStatus);
        var profileButton = new Button { Content = "Pokretanje s profilom putem Launchera", Margin = new Thickness(0, 12, 0, 4), Padding = new Thickness(8) };
        profileButton.Click += (_, _) => ChooseProfile();
        var startButton = new Button { Content = "Pokreni sintetički laboratorij", Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(8) };
        startButton.Click += async (_, _) => await Start();
        var stopButton = new Button { Content = "Pauziraj prikupljanje i prijenos", Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 12) };
        stopButton.Click += (_, _) => Stop("PAUZIRANO — ponovno pokretanje samo vašom radnjom");
        controls.Children.Add(profileButton);
        controls.Children.Add(startButton);
        controls.Children.Add(stopButton);
        DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(controls);
        root.Children.Add(preview);
        Content = root;
        // Ticks every 250 ms on the UI thread, so the handler can call Stop and touch controls
        // directly.
        watchdog.Tick += (_, _) =>
        {
            if (host is null) return;
            // For example, a heartbeat 3.2 s old stops the session, and the policy check is
            // skipped on that tick.
            if (Stopwatch.GetElapsedTime(lastHeartbeat) > TimeSpan.FromSeconds(3))
            {
                Stop("PAUZIRANO — UIA timeout; pokrenite novu laboratorijsku sesiju");
                return;
            }
            // The filtered catches are tried in order: update-pause codes first, then
            // update-barrier codes, then any other failure, each with its own pause text.
            try { recording?.CheckPolicy(); }
            catch (ContractException exception)
                when(exception.Code is "update_capture_paused" or
                     "update_capture_pause_unavailable" or "update_capture_resume_pending" or
                     "update_capture_resume_unavailable") {
                Stop("PAUZIRANO — pauza nakon nadogradnje; potreban je zaseban izričiti nastavak");
            }
            catch (ContractException exception) when(exception.Code is "update_pending" or
                "update_barrier_unavailable")
            {
                Stop("PAUZIRANO — nadogradnja nije dovršena ili nije dostupna provjera njezina stanja");
            }
            catch { Stop("PAUZIRANO — politika je istekla ili više nije valjana"); }
        };
        watchdog.Start();
        // Stop tears down the host, uploader and pipes, but not the fixture, so the fixture is
        // killed separately here.
        Closed += (_, _) =>
        {
            watchdog.Stop();
            Stop("ZATVORENO");
            Kill(ref fixture);
        };
        // A profile is only ever loaded from the installation context's path.
        if (context is not null) LoadProfile(context.ProfilePath);
    }

    private readonly TextBlock status = new() { Text = "PAUZIRANO — laboratorij nije pokrenut", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock mode = new() { Text = "P1 • sintetička aplikacija • samo pregled u memoriji", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock transfer = new() { Text = "Prijenos isključen", TextWrapping = TextWrapping.Wrap };
    private readonly ListBox preview = new();
    private readonly TextBlock policyStatus = new() { Text = "Provjera politike nije pokrenuta", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Issues epochs; Accepts(epoch) turns false after Pause or after a newer Start.
    /// </summary>
    private readonly CaptureSession sessionState = new();
    private readonly DispatcherTimer watchdog = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Loads nothing. It only pauses any session and directs the user to start through the
    /// installation.
    /// </summary>
    private void ChooseProfile()
    {
        Stop("PAUZIRANO — profil se pokreće kroz provjerenu instalaciju");
        MessageBox.Show(this,
            "Za rad s profilom pokrenite RALBEVIA Collector putem Launchera s pripadajućom instalacijskom konfiguracijom.");
        return;
    }

    private void LoadProfile(string path)
    {
        // Stopping first ensures no running session keeps using the previous profile.
        Stop("PAUZIRANO — profil je odabran; pokretanje samo vašom radnjom");
        try
        {
            // The full path must match the installation's profile path, compared
            // case-insensitively. Any mismatch falls into the catch below and marks the profile
            // invalid.
            if (installation is null || !string.Equals(Path.GetFullPath(path),
                installation.ProfilePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("collector_runtime_profile");
            var candidate = CollectorProfile.Load(path);
            using var issuer = candidate.OpenIssuer();
            PolicyVerifier.Verify(candidate.ReadPolicy(), issuer, candidate.Scope, DateTimeOffset.UtcNow, "0.0.0");
            // The client certificate is opened only to prove it can be opened, then disposed at
            // the end of the block.
            using var probe = candidate.OpenClientCertificate();
            // These fields are assigned only after the policy verification and the certificate
            // probe have succeeded.
            invalidProfile = false;
            profile = candidate;
            profilePath = Path.GetFullPath(path);
            mode.Text = $"F1 • klijent {candidate.Scope.TenantId}\nProjekt {candidate.Scope.ProjectId}\nŠifrirani lokalni red • prijenos na {new Uri(candidate.IngestUrl).Host}";
            transfer.Text = "Profil provjeren — prijenos počinje tek pokretanjem laboratorija";
            // An update pause does not invalidate the profile; it only replaces the status text.
            try
            {
                UpdateCapturePause.RequireClear(candidate);
            }
            catch (ContractException exception)
                when(exception.Code is "update_capture_paused" or
                     "update_capture_pause_unavailable" or "update_capture_resume_pending" or
                     "update_capture_resume_unavailable") {
                status.Text = "PAUZIRANO — pauza nakon nadogradnje; potreban je zaseban izričiti nastavak";
            }
        }
        catch
        {
            // invalidProfile makes Start refuse to run until a valid profile loads.
            invalidProfile = true;
            profile = null; profilePath = null;
            mode.Text = "F1 profil nije valjan — odaberite ispravan profil";
            status.Text = "PAUZIRANO — profil, politika ili korisnički certifikat nisu valjani";
            transfer.Text = "Prijenos isključen";
        }
    }
    /// <summary>
    /// UseShellExecute must be false for stdin redirection and ArgumentList. With privateInput,
    /// stdin is redirected and no console window is created. A null from Process.Start becomes an
    /// InvalidOperationException.
    /// </summary>
    private static Process Launch(string path, bool privateInput = false,
        params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(path) { UseShellExecute = false,
            RedirectStandardInput = privateInput, CreateNoWindow = privateInput };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo) ?? throw new InvalidOperationException();
    }
    /// <summary>
    /// Resolves a sibling component folder; for example, "Uploader" gives
    /// BaseDirectory\..\Uploader\CylaVan.Uploader.exe as a full path.
    /// </summary>
    private static string Component(string name) =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", name,
            "CylaVan." + name + ".exe"));
    private Process LaunchChild(string name, SessionPipe pipe, params string[] args)
    {
        if (installation is not null)
            args = [.. args, "--installation", .. installation.Arguments()];
        var child = Launch(Component(name), privateInput: true, args);
        // The nonce is sent as one ASCII line and stdin is then closed, so it never appears on the
        // command line.
        child.StandardInput.BaseStream.Write(Encoding.ASCII.GetBytes(pipe.Nonce + "\n"));
        child.StandardInput.Close();
        return child;
    }
    private async Task Start()
    {
        if (invalidProfile) { Stop("PAUZIRANO — prvo odaberite valjani F1 profil"); return; }
        // Tearing down the previous session first means the epoch issued just below is the only
        // one Accepts will honour.
        Stop("POKRETANJE — sintetički laboratorij");
        policyStatus.Text = profile is null ? "Bez F1 profila — nema mrežne provjere" : "Provjera potpisane politike";
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        var epoch = sessionState.Start();
        TimeSpan policyDelay = TimeSpan.FromSeconds(30);
        try
        {
        if (profile is not null)
        {
            recording = new RecordingSession(profile);
            // Awaiting the poll frees the UI thread. A Stop or second Start in the meantime
            // changes the epoch, and the following Accepts check catches that.
            var result = await CheckRemotePolicy(profile, token);
            if (!sessionState.Accepts(epoch) || !AcceptRemotePolicy(result)) return;
            // The local policy check runs only after the remote result is accepted; a throw lands
            // in the filtered catches below.
            recording.CheckPolicy();
            policyDelay = result.RetryAfter;
        }
        Kill(ref fixture);
        var fixturePath = Component("LabApp");
        fixture = Launch(fixturePath);
        capturePipe = new SessionPipe();
        // The capture host receives the fixture's id, its UTC start ticks and the SHA-256 hex of
        // the fixture executable, plus this process's id and start ticks and the pipe name.
        using var current = Process.GetCurrentProcess();
        var currentPid = current.Id.ToString();
        var currentStart = current.StartTime.ToUniversalTime().Ticks.ToString();
        host = LaunchChild("CaptureHost", capturePipe, fixture.Id.ToString(),
            fixture.StartTime.ToUniversalTime().Ticks.ToString(),
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fixturePath))),
            currentPid, currentStart, capturePipe.Name);
        // Resetting the heartbeat here starts the watchdog's 3-second window from the launch.
        lastHeartbeat = Stopwatch.GetTimestamp();
        status.Text = "SPREMNO — odaberite prozor RALBEVIA Lab";
        // Readers run unawaited and report failure through Stop, not through the discarded task.
        _ = ReadCapture(host, capturePipe, epoch, cancellation.Token);
        // An uploader and policy watcher start only with a loaded profile; profile is non-null
        // whenever profilePath is, since both are set together.
        if (profilePath is not null && sessionState.Accepts(epoch))
        {
            uploadPipe = new SessionPipe();
            uploader = LaunchChild("Uploader", uploadPipe, profilePath, currentPid,
                currentStart, uploadPipe.Name);
            transfer.Text = "Povezivanje uploadera";
            _ = ReadUpload(uploader, uploadPipe, epoch, token);
            _ = WatchPolicy(profile!, epoch, policyDelay, token);
        }
        }
        catch (ContractException exception)
            when (exception.Code is "update_capture_paused" or
                  "update_capture_pause_unavailable" or "update_capture_resume_pending" or
                  "update_capture_resume_unavailable")
        {
            // Each handler acts only if this epoch is still current, so a failure from a
            // superseded start cannot stop a newer session.
            if (sessionState.Accepts(epoch))
            {
                Stop("PAUZIRANO — pauza nakon nadogradnje; potreban je zaseban izričiti nastavak");
                Kill(ref fixture);
            }
        }
        catch (ContractException exception)
            when (exception.Code is "update_pending" or "update_barrier_unavailable")
        {
            if (sessionState.Accepts(epoch))
            {
                Stop("PAUZIRANO — nadogradnja nije dovršena ili nije dostupna provjera njezina stanja");
                Kill(ref fixture);
            }
        }
        catch
        {
            if (sessionState.Accepts(epoch))
            {
                Stop("PAUZIRANO — laboratorij, red ili profil nisu dostupni");
                Kill(ref fixture);
            }
        }
    }

    private static async Task<PolicyPollResult> CheckRemotePolicy(
        CollectorProfile selected, CancellationToken token)
    {
        // The barrier file sits beside the policy file. Once it exists, every later check returns
        // Blocked without any network call, in this run or later ones.
        string barrier = selected.PolicyPath + ".poll-blocked";
        if (File.Exists(barrier))
            return new(PolicyPollStatus.Blocked, TimeSpan.Zero);
        using var issuer = selected.OpenIssuer();
        using var certificate = selected.OpenClientCertificate();
        // Redirects are disabled and the client certificate is attached for TLS client
        // authentication.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        handler.ClientCertificates.Add(certificate);
        // The HTTP timeout is infinite, so only the token can abort the poll.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        var result = await new PolicyPollClient(client, new Uri(selected.IngestUrl),
            selected.ReadPolicy(), issuer, selected.Scope).Check(token);
        token.ThrowIfCancellationRequested();
        // Renewed, Blocked and Revoked all create the empty barrier file and flush it to disk with
        // write-through before returning.
        if (result.Status is PolicyPollStatus.Renewed or PolicyPollStatus.Blocked
            or PolicyPollStatus.Revoked)
        {
            using var file = new FileStream(barrier, FileMode.OpenOrCreate,
                FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            file.Flush(true);
        }
        return result;
    }

    private bool AcceptRemotePolicy(PolicyPollResult result)
    {
        policyStatus.Text = result.Status switch
        {
            PolicyPollStatus.Current => "Potpisana politika potvrđena na poslužitelju",
            PolicyPollStatus.Unreachable => "Provjera politike nedostupna — vrijedi samo postojeći rok i raspored",
            PolicyPollStatus.Renewed => "Dostupna je nova politika — zatvorite Collector i primijenite je naredbom Enroll policy",
            _ => "Politika nije potvrđena — pregledajte odobrenje, zatvorite Collector i pokrenite Enroll policy"
        };
        // Only Current and Unreachable let a session continue. Unreachable is tolerated, while
        // every other status stops the session.
        if (result.Status is PolicyPollStatus.Current or PolicyPollStatus.Unreachable)
            return true;
        Stop("PAUZIRANO — promjena ili odbijanje politike; nastavak samo vašom radnjom");
        return false;
    }

    /// <summary>
    /// Polls again after each RetryAfter interval for as long as the epoch is current and every
    /// result is accepted.
    /// </summary>
    private async Task WatchPolicy(CollectorProfile selected, long epoch, TimeSpan delay,
        CancellationToken token)
    {
        try
        {
            while (sessionState.Accepts(epoch))
            {
                while (delay > TimeSpan.Zero)
                {
                    // Waits in chunks of at most one minute; for example, a 150 s delay becomes 60
                    // + 60 + 30.
                    var part = delay > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : delay;
                    await Task.Delay(part, token);
                    delay -= part;
                }
                var result = await CheckRemotePolicy(selected, token);
                if (!sessionState.Accepts(epoch) || !AcceptRemotePolicy(result)) return;
                delay = result.RetryAfter;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { if (sessionState.Accepts(epoch)) Stop("PAUZIRANO — provjera politike nije dostupna"); }
    }

    /// <summary>
    /// Maps each uploader frame to transfer text. A null frame means the stream ended, and an
    /// unknown frame throws into the catch, which pauses the session.
    /// </summary>
    private async Task ReadUpload(Process child, SessionPipe pipe, long epoch,
        CancellationToken token)
    {
        try
        {
            var stream = await pipe.Accept(child, token);
            string? message;
            do
            {
                message = await PipeFrames.Read(stream, token);
                if (message is null)
                {
                    if (sessionState.Accepts(epoch)) Stop("PAUZIRANO — uploader je završio");
                    return;
                }
                // Frames from a stale epoch end the reader quietly without touching the UI.
                if (!sessionState.Accepts(epoch)) return;
                transfer.Text = message switch
                {
                    "upload_idle" => "Svi dosad potvrđeni zapisi poslani; red je prazan",
                    "upload_sent" => "Batch trajno potvrđen na poslužitelju",
                    "upload_retention" => "Evidentiran istek lokalnog sadržaja — potreban pregled pokrivenosti",
                    "upload_rejections" => "Evidentirana trajna odbijanja događaja — potreban pregled politike",
                    "upload_retry" => "Prijenos privremeno nedostupan — šifrirani red ostaje lokalno",
                    "upload_blocked" => "Prijenos odbijen — potreban pregled konfiguracije ili izvora",
                    _ => throw new InvalidDataException("Invalid uploader message")
                };
            } while (message != "upload_blocked");
            Stop("PAUZIRANO — poslužitelj je odbio prijenos");
        }
        catch { if (sessionState.Accepts(epoch)) Stop("PAUZIRANO — uploader nije dostupan; red ostaje spremljen"); }
    }
    private void Stop(string reason)
    {
        // Pausing before cancelling means continuations woken by the cancellation already see
        // their epoch as stale.
        sessionState.Pause();
        cancellation?.Cancel();
        capturePipe?.Dispose(); capturePipe = null;
        uploadPipe?.Dispose(); uploadPipe = null;
        // Fields are nulled after disposal, so a repeated Stop finds nothing left to cancel,
        // dispose or kill.
        Kill(ref host); Kill(ref uploader); recording?.Dispose(); recording = null; cancellation?.Dispose(); cancellation = null;
        status.Text = reason;
        // The transfer text depends only on whether a profile is loaded.
        transfer.Text = profile is null ? "Prijenos isključen" : "Prijenos pauziran — nepotvrđeni red ostaje spremljen";
    }
    private static void Kill(ref Process? process)
    {
        if (process is null) return;
        // Kills the whole process tree. An InvalidOperationException, thrown when no process is
        // associated, is ignored. The caller's field is always disposed and nulled through the
        // ref.
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        finally { process.Dispose(); process = null; }
    }
}
