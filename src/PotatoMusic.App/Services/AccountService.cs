/*
 * Holds the signed-in session and works out from it whether recording is allowed. BootstrapAsync,
 * both login methods and RefreshAsync each finish by calling RefreshProAsync, which reads the
 * token from AccountStore and updates the pro flag. Apply saves a new session to the store, and
 * ApplyTrial copies its first-login and server times. A browser login parks a TaskCompletionSource
 * in the pending-login fields, opens the browser and awaits it; HandleCallback runs on the
 * dispatcher thread, parses the returned URL and completes that task. Every change to the pro flag
 * or trial times goes through RaiseStatusChanged, and a ten-minute dispatcher timer runs only
 * while a trial still has days left.
 */
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Models;
using PotatoMusic.App.Localization;
using Loc = PotatoMusic.App.Localization.Loc;
using Log = PotatoMusic.Core.Support.Log;

namespace PotatoMusic.App.Services;

// 账号系统的客户端：持有当前会话（token + userId），把"谁"和"token 存哪"分开 ——
// "谁"由服务端给，这里只负责持有和持久化。
// Apple / Google 登录走浏览器 OAuth，授权结果经自定义回调协议（potato://apple-login?state=…&code=…）交还桌面端。
// token 经 AccountStore 落盘，登录后自动拉取 pro-status 更新状态；试用倒计时用服务端 first_login_at，
// 客户端只拿它与 now 做差。未开通且试用剩余 ≤0 天时关闭录音入口；pro-status 返回 401 时清会话。
//
// 登录流程只有一条路：浏览器 OAuth → potato:// 回调 → 换会话。
public sealed class AccountService : ObservableObject
{
    /// <summary>
    /// Trial length in whole days. TrialDaysLeft subtracts elapsed full days from it, so this is
    /// also the largest value that property can return.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>
    /// Scheme that Google callbacks arrive on; HandleCallback compares it case-insensitively with
    /// the callback URI's scheme.
    /// </summary>
    internal const string GoogleCallbackScheme = "com.googleusercontent.apps.YOUR-GOOGLE-CLIENT-ID";

    private readonly Dispatcher _dispatcher;
    private readonly AccountStore _store;

    private bool _isAuthenticated;
    private bool _isWaitingForBrowser;
    private string? _authError;
    private long? _userId;

    // 服务端权威：pro-status 的 isPro。
    private bool _isPro;
    // 服务端权威：firstLoginAt 与服务端时间。
    private DateTimeOffset? _firstLoginAt;
    /// <summary>
    /// Server clock from the last session response. ReferenceNow uses it only when it is later than
    /// the local clock.
    /// </summary>
    private DateTimeOffset? _serverTime;

    private bool _isActivating;
    private string? _activationMessage;
    private bool _activationSucceeded;

    // 当前登录流程正在等的 potato:// 回调；浏览器回调进来时由 HandleCallback 完成。
    // 只有一个槽位 —— 同一时刻不会并发发起两次登录。
    private TaskCompletionSource<string>? _pendingCode;
    /// <summary>
    /// Fires after five minutes to cancel the pending wait. ClearPending and CancelPendingLogin
    /// dispose it and set it to null.
    /// </summary>
    private CancellationTokenSource? _pendingCts;
    /// <summary>
    /// Provider and state of the login now waiting. HandleCallback passes the state to a parser
    /// only when the callback's provider matches; otherwise it passes null, and
    /// AppleSignInService.ParseCallback rejects a null state.
    /// </summary>
    private LoginProvider _pendingProvider;
    private string? _pendingState;
    /// <summary>
    /// Non-null only between StartTicker and StopTicker.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _ticker;

    public AccountService(Dispatcher dispatcher, AccountStore store)
    {
        _dispatcher = dispatcher;
        _store = store;
        // Loading here means Token and UserId are already filled in when BootstrapAsync reads
        // them.
        _store.Load();
        _userId = _store.UserId;   // token 的生命周期由"下一次请求的结果"定，这里不清
    }

    /// <summary>请求激活授权码。token=null 时弹输入框，否则直接尝试激活。</summary>
    public event Action<string?>? ActivationRequested;

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetField(ref _isAuthenticated, value);
    }

    /// <summary>
    /// Starts true so the UI shows loading until BootstrapAsync has decided whether a cached token
    /// is still valid.
    /// </summary>
    private bool _isLoadingAuth = true;
    public bool IsLoadingAuth
    {
        get => _isLoadingAuth;
        private set => SetField(ref _isLoadingAuth, value);
    }

    /// <summary>登录页 / 投屏面板共用的错误行。</summary>
    public string? AuthError
    {
        get => _authError;
        set
        {
            // HasAuthError is derived from the same field, so it is re-announced only when the
            // text actually changed.
            if (SetField(ref _authError, value)) OnPropertyChanged(nameof(HasAuthError));
        }
    }

    public bool HasAuthError => !string.IsNullOrEmpty(_authError);

    /// <summary>浏览器已被拉起、正在等 potato:// 回调的时间窗。</summary>
    public bool IsWaitingForBrowser
    {
        get => _isWaitingForBrowser;
        private set => SetField(ref _isWaitingForBrowser, value);
    }

    /// <summary>当前会话的 userId；未登录为 null。</summary>
    public long? UserId
    {
        get => _userId;
        private set
        {
            if (!SetField(ref _userId, value)) return;
            OnPropertyChanged(nameof(UserIdDisplay));
        }
    }

    public string UserIdDisplay => _userId?.ToString() ?? "—";

    public bool IsLicensed => _isPro;

    /// <summary>
    /// Uses the later of local UTC now and the last server time. Example: local clock set back to
    /// day 2 while the server last reported day 5 → day 5 is used.
    /// </summary>
    private DateTimeOffset ReferenceNow
    {
        get
        {
            var local = DateTimeOffset.UtcNow;
            return _serverTime is { } server && server > local ? server : local;
        }
    }

    public int? TrialDaysLeft
    {
        get
        {
            // With no first-login time (never checked, or logged out) this returns null, which
            // Status maps to Unverified.
            if (_firstLoginAt is not { } firstLoginAt) return null;

            // 天数用 first_login_at 与"本机时间和服务端时间中较晚的那个"做差 ——
            // 本机时钟回拨延长不了试用期。
            var elapsed = Math.Max(0, (ReferenceNow - firstLoginAt).TotalSeconds);
            // Example: first login 3.5 days ago → elapsed 302400 s → 3 full days → 7 − 3 = 4 days
            // left. At 7 days or more, Max clamps the result to 0.
            return Math.Max(0, TrialDays - (int)Math.Floor(elapsed / 86_400d));
        }
    }

    public LicenseStatusKind Status
    {
        get
        {
            // Pro is checked first, so a paid account whose trial has run out still counts as
            // Licensed.
            if (_isPro) return LicenseStatusKind.Licensed;
            if (TrialDaysLeft is not { } left) return LicenseStatusKind.Unverified;
            return left > 0 ? LicenseStatusKind.Trial : LicenseStatusKind.Expired;
        }
    }

    /// <summary>
    /// Both Expired and Unverified block recording.
    /// </summary>
    public bool IsRecordingAllowed => Status is LicenseStatusKind.Licensed or LicenseStatusKind.Trial;

    /// <summary>
    /// The TrialDaysLeft!.Value reads here and in StatusDetail are valid because Status is Trial
    /// only when TrialDaysLeft has a value.
    /// </summary>
    public string StatusLabel => Status switch
    {
        LicenseStatusKind.Trial => Loc.T("license.trial_remaining", TrialDaysLeft!.Value),
        LicenseStatusKind.Licensed => Loc.T("license.activated"),
        LicenseStatusKind.Expired => Loc.T("license.trial_ended"),
        _ => Loc.T("license.unverified")
    };

    public string StatusDetail => Status switch
    {
        LicenseStatusKind.Licensed => Loc.T("license.detail.licensed"),
        LicenseStatusKind.Trial => Loc.T("license.detail.trial", TrialDays, TrialDaysLeft!.Value),
        LicenseStatusKind.Expired => Loc.T("license.detail.expired"),
        _ => Loc.T("license.detail.needs_network")
    };

    /// <summary>
    /// Null for Licensed and Trial, meaning nothing is blocked.
    /// </summary>
    public string? BlockReasonText => Status switch
    {
        LicenseStatusKind.Expired => Loc.T("license.block.trial_ended"),
        LicenseStatusKind.Unverified => Loc.T("license.block.needs_network_trial"),
        _ => null
    };

    public bool IsActivating
    {
        get => _isActivating;
        private set => SetField(ref _isActivating, value);
    }

    public string? ActivationMessage
    {
        get => _activationMessage;
        private set
        {
            if (SetField(ref _activationMessage, value))
            {
                OnPropertyChanged(nameof(HasActivationMessage));
            }
        }
    }

    public bool HasActivationMessage => !string.IsNullOrEmpty(_activationMessage);

    public bool ActivationSucceeded
    {
        get => _activationSucceeded;
        private set => SetField(ref _activationSucceeded, value);
    }

    // ---- 登录态引导 --------------------------------------------------------

    /// <summary>窗口显示前调用。有缓存 token 就校验一次拿 userId（校验失败 → 清会话）；
    /// 没有就保持未登录。</summary>
    public async Task BootstrapAsync()
    {
        var token = _store.Token;
        // No cached token: skip the network and show the login page straight away.
        if (string.IsNullOrEmpty(token))
        {
            IsLoadingAuth = false;
            IsAuthenticated = false;
            return;
        }
        IsLoadingAuth = true;

        try
        {
            // A failed check or a failed Apply sends control to the catch, which logs out.
            // RefreshProAsync handles its own errors, except a 401, on which it has already logged
            // out.
            var session = await AuthService.CheckAsync(token);
            Apply(session);
            await RefreshProAsync();
        }
        catch (Exception ex)
        {
            Log.Warn($"会话校验失败，回到登录页：{ex.Message}");
            Logout();   // 过期 / 坏 token —— 一切从登录页重新开始
        }
        finally
        {
            IsLoadingAuth = false;
        }
    }

    public async Task LoginWithAppleAsync()
    {
        // IsLoadingAuth is also the busy flag, so a second click during a login or bootstrap is
        // ignored.
        if (IsLoadingAuth) return;
        IsLoadingAuth = true;
        AuthError = null;
        try
        {
            // Becomes the pending state, and the callback must return it unchanged.
            var state = OAuthHelpers.RandomState(32);
            var authUrl = AppleSignInService.BuildAuthorizeUrl(state);
            // Finishes when HandleCallback gets the matching callback. It is cancelled by
            // CancelLogin, by a newer login, or by the five-minute timeout.
            var code = await WaitForCallbackAsync(LoginProvider.Apple, state, authUrl);
            var session = await AuthService.ExchangeAppleAsync(code);
            Apply(session);
            await RefreshProAsync();
        }
        catch (OperationCanceledException)
        {
            // 用户取消或等待超时 —— 保持在登录页。
            return;
        }
        catch (Exception ex)
        {
            Log.Warn($"Apple 登录失败：{ex.Message}");
            AuthError = ex.Message;
            return;
        }
        finally
        {
            // Runs on every exit path, so the pending slot and the waiting flag do not outlive
            // this attempt.
            ClearPending();
            IsLoadingAuth = false;
        }
    }

    public async Task LoginWithGoogleAsync()
    {
        if (IsLoadingAuth) return;
        IsLoadingAuth = true;
        AuthError = null;
        try
        {
            var state = OAuthHelpers.RandomState(32);
            // The PKCE challenge goes into the authorize URL; the verifier stays local for the
            // code exchange.
            var (verifier, challenge) = OAuthHelpers.CreatePkce();
            var authUrl = GoogleSignInService.BuildAuthorizeUrl(state, challenge);
            var code = await WaitForCallbackAsync(LoginProvider.Google, state, authUrl);
            // Google's code is first exchanged with the verifier, and that result is then traded
            // for the app session.
            var oauthCode = await GoogleSignInService.ExchangeCodeAsync(code, verifier);
            var session = await AuthService.ExchangeGoogleAsync(oauthCode);
            Apply(session);
            await RefreshProAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancelled or timed out: stay on the login page without an error message.
            return;
        }
        catch (Exception ex)
        {
            Log.Warn($"Google 登录失败：{ex.Message}");
            AuthError = ex.Message;
            return;
        }
        finally
        {
            ClearPending();
            IsLoadingAuth = false;
        }
    }

    /// <summary>用户关掉了浏览器 / 不想等了。</summary>
    public void CancelLogin()
    {
        CancelPendingLogin();
    }

    /// <summary>登出 —— 清会话 + 清状态。</summary>
    /// <remarks>
    /// 由 ShellViewModel 监听 <see cref="IsAuthenticated"/> 变为 false 后调 AirPlayViewModel.StopForLogoutAsync 断开投屏。
    /// </remarks>
    public void Logout()
    {
        // The store is cleared first, so later calls to RefreshAsync, RefreshProAsync or
        // ActivateAsync find no token.
        _store.Clear();
        StopTicker();
        IsAuthenticated = false;
        UserId = null;
        _isPro = false;
        _firstLoginAt = null;
        _serverTime = null;
        ClearActivationState();
        // One notification batch after every field is reset, so bound views never see a mix of old
        // and new state.
        RaiseStatusChanged();
    }

    // ---- 会话 / 试用 / 开通状态 ----------------------------------------------

    /// <summary>按当前持久化的授权 token 重算试用与开通状态（非交互，不拉浏览器、不读剪贴板）。</summary>
    /// <remarks>token 不在时直接 return。</remarks>
    public async Task RefreshAsync()
    {
        var token = _store.Token;
        // Without a token there is nothing to check, and no message is shown.
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            var session = await AuthService.CheckAsync(token);
            // Only the trial fields are updated; the stored token and user id stay as they are.
            ApplyTrial(session);
        }
        catch (Exception ex)
        {
            // 校验失败不等于已登出 —— 可能是网络抖动；显式的 401 由 RefreshProAsync 处理。
            Log.Warn($"会话刷新失败，保留现有判定：{ex.Message}");
        }
        // Runs even when the check failed, so a 401 from pro-status can still log out.
        await RefreshProAsync();
    }

    /// <summary>拉 <c>pro-status</c> 并更新开通状态。</summary>
    /// <remarks>
    /// 401 = token 失效 → 清会话。查询失败（网络断了）保留现有判定，避免一次抖动就把用户踢到"无授权"。
    /// </remarks>
    public async Task RefreshProAsync()
    {
        var token = _store.Token;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            SetPro(await AuthService.FetchProAsync(token));
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.Unauthorized)
        {
            // An Unauthorized error from pro-status is the only thing that ends the session here.
            Logout();
            return;
        }
        catch (Exception ex)
        {
            Log.Warn($"pro-status 查询失败，保留现有判定：{ex.Message}");
        }
        // Not reached after a logout. Otherwise it starts or stops the timer to match the pro and
        // trial state.
        SyncTicker();
    }

    public async Task StartCheckoutAsync()
    {
        try
        {
            var url = await AuthService.CreateCheckoutAsync(null);
            // Opens the returned checkout URL in the default browser through shell execute;
            // failures show on the shared AuthError line.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"创建 Waffo 收银台失败：{ex.Message}");
            AuthError = ex.Message;
        }
    }

    // ---- 授权激活（Potato licenseKey）------------------------------------------------------

    /// <summary>弹激活输入框 —— 真实激活发生在 token 拿到之后（<see cref="ActivateAsync"/>）。</summary>
    public void RequestActivation(string? token = null) => ActivationRequested?.Invoke(token);

    /// <summary>把授权 token 交给网关校验并绑到账号；前置条件是已登录。</summary>
    public async Task ActivateAsync(string rawToken)
    {
        var token = rawToken?.Trim();
        // Blank or whitespace-only input is ignored without any message.
        if (string.IsNullOrEmpty(token)) return;

        var authToken = _store.Token;
        // Activation also needs the session token. Without one, the error goes to AuthError rather
        // than ActivationMessage.
        if (string.IsNullOrEmpty(authToken))
        {
            AuthError = Loc.T("error.claim.needs_login");
            return;
        }

        IsActivating = true;
        ActivationMessage = null;
        ActivationSucceeded = false;
        Log.Info("开始激活 Potato 授权");
        try
        {
            var result = await AuthService.ActivateAsync(token, authToken);
            if (result.IsOk)
            {
                ActivationSucceeded = true;
                ActivationMessage = Loc.T("activation.success");
                // On success the pro flag is read back from the server instead of being set
                // locally.
                await RefreshProAsync();
                Log.Info("授权激活成功");
            }
            else
            {
                // Uses the server's message if there is one, else a localized text that carries
                // the status.
                ActivationMessage = string.IsNullOrEmpty(result.Message)
                    ? Loc.T("error.claim.failed", result.Status)
                    : result.Message;
                Log.Warn($"授权激活被拒绝：{result.Status}");
            }
        }
        catch (AuthException ex) when (ex.Kind == AuthErrorKind.Unauthorized)
        {
            // 校验期间 token 失效 —— 一切从登录页重新开始，不把这次失败伪装成激活错误。
            Logout();
            // Set after Logout, because Logout clears activation state and would wipe the message.
            ActivationMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ActivationMessage = ex.Message;
            Log.Warn($"授权激活失败：{ex.Message}");
        }
        finally
        {
            IsActivating = false;
        }
    }

    public void ClearActivationState()
    {
        IsActivating = false;
        ActivationMessage = null;
        ActivationSucceeded = false;
    }

    /// <summary>处理 potato:// callback URL（Apple 登录 / 激活链接）与 Google 回调。非 UI 线程投递来的回调切到 UI 线程处理。</summary>
    public void HandleCallback(string rawUrl)
    {
        // Callbacks may arrive on another thread. Re-posting to the dispatcher keeps every access
        // to the pending-login fields on one thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => HandleCallback(rawUrl));
            return;
        }
        // URLs that cannot be parsed are dropped silently.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)) return;

        if (string.Equals(uri.Scheme, AppleSignInService.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(uri.Host, AppleSignInService.CallbackHost, StringComparison.OrdinalIgnoreCase))
            {
                // parse runs inside CompletePending, so a state mismatch or an error turns into a
                // faulted login task instead of an exception here.
                CompletePending(() => AppleSignInService.ParseCallback(
                    uri, _pendingProvider == LoginProvider.Apple ? _pendingState : null));
                return;
            }

            if (string.Equals(uri.Host, "activate", StringComparison.OrdinalIgnoreCase))
            {
                HandleActivationLink(OAuthHelpers.GetQueryValue(uri, "token"));
                return;
            }
        }
        else if (string.Equals(uri.Scheme, GoogleCallbackScheme, StringComparison.OrdinalIgnoreCase))
        {
            CompletePending(() => GoogleSignInService.ParseCallback(
                uri, _pendingProvider == LoginProvider.Google ? _pendingState : null));
        }
    }

    private void HandleActivationLink(string? token)
    {
        var value = token?.Trim();
        if (string.IsNullOrEmpty(value)) return;
        // Without a stored session the link's token is thrown away and the login error is shown.
        if (string.IsNullOrEmpty(_store.Token))
        {
            AuthError = Loc.T("error.claim.needs_login");
            return;
        }
        ActivationRequested?.Invoke(value);
    }

    // ---- 内部：登录会话状态机 / 持久化 / 心跳 --------------------------------

    private enum LoginProvider { None, Apple, Google }

    private void CompletePending(Func<string> parse)
    {
        var pending = _pendingCode;
        // No login waiting (already finished, cancelled or never started): the callback is
        // ignored.
        if (pending is null) return;
        try
        {
            // TrySet calls do nothing if the timeout or a cancel has already completed the task.
            pending.TrySetResult(parse());
        }
        catch (Exception ex)
        {
            pending.TrySetException(ex);
        }
    }

    /// <summary>打开浏览器并等待 callback 回传的 authorization code。只有这一条路——没有备用通道。</summary>
    /// <remarks>
    /// 5 分钟内没有回调视为取消；浏览器打不开时同步抛出 <see cref="AuthException"/>。
    /// </remarks>
    private Task<string> WaitForCallbackAsync(LoginProvider provider, string state, string url)
    {
        // There is only one pending slot, so any earlier wait is cancelled first; its login method
        // then exits through OperationCanceledException.
        CancelPendingLogin();

        _pendingProvider = provider;
        _pendingState = state;
        // RunContinuationsAsynchronously keeps the awaiting login method from running inline
        // inside HandleCallback or the cancel callback.
        var tcs = _pendingCode = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // When the five-minute timer fires, whatever task is pending at that moment is cancelled.
        _pendingCts.Token.Register(() => _pendingCode?.TrySetCanceled());
        IsWaitingForBrowser = true;

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Browser launch failed: free the slot and throw. The login method then shows the
            // message through AuthError.
            ClearPending();
            throw new AuthException(AuthErrorKind.BadUrl, Loc.T("error.browser_open", ex.Message));
        }
        return tcs.Task;
    }

    private void CancelPendingLogin()
    {
        var pending = _pendingCode;
        _pendingCode = null;
        _pendingProvider = LoginProvider.None;
        _pendingState = null;
        _pendingCts?.Cancel();
        _pendingCts?.Dispose();
        _pendingCts = null;
        IsWaitingForBrowser = false;

        // The old task is cancelled only after the fields are reset.
        pending?.TrySetCanceled();
    }

    private void ClearPending()
    {
        // Unlike CancelPendingLogin, this neither cancels the task nor cancels the token source;
        // it is called once the login method has stopped awaiting.
        _pendingCode = null;
        _pendingProvider = LoginProvider.None;
        _pendingState = null;
        _pendingCts?.Dispose();
        _pendingCts = null;
        IsWaitingForBrowser = false;
    }

    private void Apply(AuthSession session)
    {
        // The store is saved before any property changes, so handlers reacting to IsAuthenticated
        // already find the token there.
        _store.Save(session.Token, session.UserId);
        UserId = session.UserId;
        IsAuthenticated = true;
        AuthError = null;
        ApplyTrial(session);
    }

    /// <summary>套用一次会话响应里的授权/试用字段（登录用换会话的返回值，启动与刷新用 auth-check 的返回值）。</summary>
    private void ApplyTrial(AuthSession session)
    {
        _firstLoginAt = session.FirstLoginAt;
        _serverTime = session.ServerTime;
        RaiseStatusChanged();
        SyncTicker();
    }

    private void SetPro(bool value)
    {
        // Does nothing when the value is unchanged, so repeated pro-status polls do not re-raise
        // every status property.
        if (_isPro == value) return;
        _isPro = value;
        RaiseStatusChanged();
    }

    private void RaiseStatusChanged()
    {
        // Lists every property whose getter depends on the pro flag, the trial times or the user
        // id.
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(TrialDaysLeft));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsRecordingAllowed));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusDetail));
        OnPropertyChanged(nameof(BlockReasonText));
        OnPropertyChanged(nameof(UserIdDisplay));
    }

    // 只在"试用中"时需要这条心跳 —— 已开通没有倒计时可言。
    private void SyncTicker()
    {
        // Stops when pro, when there is no first-login time, or when the trial is used up; the
        // timer runs only while days remain.
        if (_isPro || TrialDaysLeft is not (> 0))
        {
            StopTicker();
            return;
        }
        StartTicker();
    }

    private void StartTicker()
    {
        // An existing timer is kept, so calling this again has no effect.
        if (_ticker is not null) return;
        _ticker = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMinutes(10),
            DispatcherPriority.Background,
            (_, _) =>
            {
                RaiseStatusChanged();   // 让 UI 上的"剩余天数"自然跨天，不等下一次登录
                // Stops the timer once the trial reaches zero days.
                SyncTicker();
            },
            _dispatcher);
        _ticker.Start();
    }

    private void StopTicker()
    {
        _ticker?.Stop();
        _ticker = null;
    }

}
