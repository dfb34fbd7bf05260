/*
 * Runs the app as one instance per user session. The first process holds a named mutex, registers
 * the two callback URL schemes for the current user, builds the settings, theme, account and shell
 * objects, shows the main window and listens on a named pipe. Any later process forwards its
 * callback URL argument over that pipe and shuts down. Callback URLs from the pipe and from the
 * app's own command line both reach AccountService.HandleCallback. Closing the window is held
 * until the listener is cancelled and the shell is disposed.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Windows;
using Microsoft.Win32;
using PotatoMusic.App.Localization;
using PotatoMusic.App.Models;
using PotatoMusic.App.Services;
using PotatoMusic.App.Services.Nas;
using PotatoMusic.App.ViewModels;
using PotatoMusic.App.Views;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App;

/// <summary>
/// The start: one instance per user session. A second instance hands its callback URL
/// (potato://… or the Google scheme) to the first through a named pipe and exits.
/// </summary>
public partial class App : Application
{
    /// <summary>Per user and session, like the Local\ mutex.</summary>
    private static readonly string PipeName =
        $"PotatoMusic.Callback.{Environment.UserName}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

    private readonly CancellationTokenSource _listenCts = new();
    private Mutex? _instanceMutex;
    private AccountService? _account;
    private ShellViewModel? _shell;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first argument that starts with one of the two schemes and a colon is used,
        // ignoring case; other arguments are ignored.
        var url = e.Args.FirstOrDefault(IsCallbackUrl);
        // The mutex is created already owned; isFirst is false when another process in this
        // session already created the name.
        _instanceMutex = new Mutex(true, @"Local\PotatoMusic.Instance", out var isFirst);
        if (!isFirst)
        {
            if (url is not null)
                SendToRunningInstance(url);
            Shutdown();
            return;
        }

        var log = new UiLogService(Dispatcher);
        Log.AddSink(log);
        RegisterScheme(AppleSignInService.Scheme);
        RegisterScheme(AccountService.GoogleCallbackScheme);

        var settings = new SettingsService();
        LocalizationService.Instance.Initialize(settings);
        var theme = new ThemeService();
        theme.Apply(settings.Current.Theme);

        _account = new AccountService(Dispatcher,
            new AccountStore(Path.Combine(settings.ConfigDir, "account.json")));
        _shell = new ShellViewModel(Dispatcher, new ReceiverService(), new RecordingController(settings),
            new PlaybackService(), new DesktopLyricsService(settings), settings, log, _account, new UpdateService(),
            new NasService(settings));
        // Subscribed only after _shell exists, because the handler reads _shell.
        _account.ActivationRequested += OnActivationRequested;

        var window = new MainWindow(new SettingsViewModel(settings, theme)) { DataContext = _shell };
        window.Closing += OnMainWindowClosing;
        MainWindow = window;
        window.Show();
        // Runs without being awaited; the listener stops when _listenCts is cancelled in
        // OnMainWindowClosing.
        _ = ListenAsync(_listenCts.Token);

        // The library does not depend on the account, so it fills while the session is checked.
        _ = _shell.Library.RefreshAsync();
        _ = _shell.Account.AutoCheckForUpdatesAsync();
        await _account.BootstrapAsync();
        // An activation link needs the restored session, so the own command line goes last.
        if (url is not null)
            _account.HandleCallback(url);
    }

    private static bool IsCallbackUrl(string arg) =>
        arg.StartsWith(AppleSignInService.Scheme + ":", StringComparison.OrdinalIgnoreCase) ||
        arg.StartsWith(AccountService.GoogleCallbackScheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>The browser starts the exe with the URL as its argument.</summary>
    private static void RegisterScheme(string scheme)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme);
            key.SetValue("", "URL:Potato Music");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            // The URL is quoted as %1 so that it arrives as one argument, and the current exe path
            // is written again on every start.
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Warn($"注册 {scheme} 协议失败: {ex.Message}");
        }
    }

    private static void SendToRunningInstance(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 3000 ms for the first instance; a timeout throws, and the URL is logged
            // as lost.
            client.Connect(3000);
            // The writer is disposed before the client, which flushes the line before the pipe
            // closes.
            using var writer = new StreamWriter(client);
            writer.WriteLine(url);
        }
        catch (Exception ex)
        {
            Log.Warn("回调转交失败: " + ex.Message);
        }
    }

    /// <summary>One URL per connection; HandleCallback moves itself to the UI thread.</summary>
    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Only one server instance is allowed, and each loop pass creates a fresh server
                // after the previous one is disposed, so connections are served one at a time.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server);
                var url = await reader.ReadLineAsync(token);
                if (!string.IsNullOrWhiteSpace(url))
                    _account?.HandleCallback(url.Trim());
            }
            catch (OperationCanceledException)
            {
                // Cancellation from _listenCts is the only way out of the loop.
                return;
            }
            catch (Exception ex)
            {
                // Any other error is logged, and the loop goes on with a new server.
                Log.Warn("回调管道出错: " + ex.Message);
            }
        }
    }

    private void OnActivationRequested(string? key)
    {
        if (_shell is null)
            return;
        _shell.SelectedTab = MainTab.Profile;
        // A null key only switches to the Profile tab.
        if (key is null)
            return;
        _shell.Account.ActivationCode = key;
        _shell.Account.ActivateCommand.Execute(null);
    }

    /// <summary>Holds the close until the shell has stopped the receiver and released the devices.</summary>
    private async void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        // The first Closing finds _shell set; after it is cleared below, any later Closing returns
        // here and lets the window close.
        if (_shell is not { } shell)
            return;
        // The close is cancelled because the handler returns at the await; Shutdown ends the app
        // once disposal finishes.
        e.Cancel = true;
        _shell = null;
        _listenCts.Cancel();
        await shell.DisposeAsync();
        Shutdown();
    }
}
