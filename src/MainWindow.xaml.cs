/*
 * Code-behind for the client's single window, covering sign-in, registration and password reset,
 * and then four pages: home connection, plans, store and account. Almost every async action first
 * checks the shared _busy flag and then sets it through SetBusy, which also enables or disables
 * the main buttons, so only one backend operation runs at a time. A successful sign-in stores the
 * tokens in _session and calls RefreshAccountAsync. That call loads the orders, picks a usable
 * order, fetches its plan into _currentPlan, and then decides whether the engine in _singBox must
 * be disconnected. Store purchases go from product detail to a price preview, then payment
 * channels, then order creation, and finally an account refresh. Closing the window only hides it
 * to the tray unless RequestRealExit set _exitRequested first.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValmeTo.Windows.Models;
using ValmeTo.Windows.Services;

namespace ValmeTo.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// These service objects live as long as the window. _singBox is disposed in the Closed
    /// handler, right after the tray icon.
    /// </summary>
    private readonly RabbitApiClient _api = new();
    private readonly SessionStore _session = new();
    private readonly SingBoxService _singBox = new();
    /// <summary>
    /// The last order list returned by GetOrdersAsync. RenderPlans splits it into usable and
    /// history cards by IsUsable, and logout resets it to an empty array.
    /// </summary>
    private IReadOnlyList<OrderInfo> _orders = Array.Empty<OrderInfo>();
    private IReadOnlyList<StoreProduct> _storeProducts = Array.Empty<StoreProduct>();
    private IReadOnlyList<StoreOrderSummary> _storeOrders = Array.Empty<StoreOrderSummary>();
    /// <summary>
    /// The plan is null before the first refresh and after logout. Most checks use the pattern `is
    /// { Active: true }`, so a null plan counts as inactive rather than throwing.
    /// </summary>
    private PlanInfo? _currentPlan;
    private StoreProduct? _selectedProduct;
    private CheckoutPreview? _checkoutPreview;
    private PaymentResult? _lastPayment;
    private InviteInfo? _inviteInfo;
    /// <summary>
    /// Starts with an empty code and visitor key, is replaced on each account refresh, and is
    /// forwarded to both the checkout preview and the order creation request.
    /// </summary>
    private AffiliateAttribution _affiliateAttribution = new("", "");
    /// <summary>
    /// The single gate for async work. Handlers return early while it is true, and it should only
    /// change through SetBusy so the buttons stay in step with it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Lets the store page fetch products only on its first visit. It becomes true only after a
    /// successful fetch, so a failed load is retried on the next visit, and logout resets it.
    /// </summary>
    private bool _storeLoaded;
    /// <summary>
    /// How many store orders RenderMyOrders shows. It starts at 8, grows by 8 for each "load more"
    /// click, and returns to 8 whenever the order filter changes.
    /// </summary>
    private int _orderDisplayLimit = 8;
    /// <summary>
    /// The token source of the background warmup that is running. WarmCurrentPlanAsync clears this
    /// field only if it still points at its own source, so a newer run's source is left alone.
    /// </summary>
    private System.Threading.CancellationTokenSource? _warmupCts;
    private System.Threading.CancellationTokenSource? _autoRecoveryCts;
    /// <summary>
    /// While true, the connect button is disabled and ConnectButton_Click ignores clicks, including
    /// clicks coming from the tray.
    /// </summary>
    private bool _enginePreparing;
    /// <summary>
    /// Set by the manual engine release, by logout and by a real exit. Background warmup and
    /// recovery test it and stop. Sign-in, ShowMain, plan switching and a manual connect clear it
    /// again.
    /// </summary>
    private bool _manualEngineReleased;
    private bool _closing;
    /// <summary>
    /// Separates a real exit, which comes from the tray, from the window's close button, which the
    /// Closing handler turns into a hide.
    /// </summary>
    private bool _exitRequested;
    private string _warmupOrderNo = "";
    private TrayIconService? _tray;
    private bool _everWarmReady;
    /// <summary>
    /// Counts retries, not attempts. WarmCurrentPlanAsync loops from attempt 0 to 2, so there are
    /// at most three tries in total.
    /// </summary>
    private const int MaxBackgroundWarmupRetries = 2;
    private static readonly TimeSpan BackgroundWarmupBudget = TimeSpan.FromSeconds(105);

    public MainWindow()
    {
        // The named controls used below are only assigned once InitializeComponent has run, so it
        // has to come first.
        InitializeComponent();
        // The remembered email pre-fills all three auth panes, so switching between login,
        // register and reset keeps the same address.
        EmailBox.Text = _session.Email;
        RegisterEmailBox.Text = _session.Email;
        ResetEmailBox.Text = _session.Email;
        ClientVersionText.Text = "Windows " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "12.9");
        // The first entry of each list means "no filter". RenderPlans, RenderMyOrders and
        // OrderMatchesFilter compare against these exact strings, so any change to the text here
        // must be matched there.
        PlanStatusFilterComboBox.ItemsSource = new[] { "全部状态", "已到期", "已退款", "已取消", "已停用", "流量用尽" };
        PlanStatusFilterComboBox.SelectedIndex = 0;
        OrderStatusFilterComboBox.ItemsSource = new[] { "全部订单", "待支付", "处理中", "已完成", "已取消", "已退款" };
        OrderStatusFilterComboBox.SelectedIndex = 0;
        // Dispatcher.Invoke runs these engine callbacks on the window's UI thread, which the log
        // box and the status controls they update require.
        _singBox.LogReceived += line => Dispatcher.Invoke(() => AppendLog(line));
        _singBox.ConnectionChanged += connected => Dispatcher.Invoke(() => HandleConnectionChanged(connected));
        // Unless a real exit was requested, the close is cancelled and the window only hides, so
        // the engine and tray stay alive. On a real exit, _closing and _manualEngineReleased make
        // any warmup or recovery loop stop at its next check, and their tokens are cancelled.
        Closing += (_, e) =>
        {
            if (!_exitRequested)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            _closing = true;
            _manualEngineReleased = true;
            CancelBackgroundNetworkWork();
        };
        // The two disposals are wrapped separately, so a failure in the tray icon cannot prevent
        // the engine from being disposed.
        Closed += (_, _) =>
        {
            try { _tray?.Dispose(); } catch { }
            try { _singBox.Dispose(); } catch { }
        };
        // The tray receives callbacks instead of state. isConnected reads _singBox live each time
        // it is called, so the tray never holds a stale copy.
        _tray = new TrayIconService(
            showWindow: RestoreFromTray,
            toggleConnection: ToggleConnectionFromTray,
            exitApp: RequestRealExit,
            isConnected: () => _singBox.IsConnected);
        // With a stored session the window opens straight on the main area. The account refresh
        // waits for the Loaded event, which comes after the constructor has finished.
        if (_session.IsLoggedIn)
        {
            ShowMain();
            Loaded += async (_, _) => await RefreshAccountAsync();
        }
        else
        {
            ShowAuth();
        }
    }

    /// <summary>
    /// Handles all three ways the window can be out of view: hidden to the tray, minimized, or
    /// behind other windows.
    /// </summary>
    internal void RestoreFromTray()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Reuses the button handler, so the _busy and _enginePreparing guards apply here too. It
    /// disconnects when connected and otherwise runs the full connect flow.
    /// </summary>
    internal void ToggleConnectionFromTray()
    {
        ConnectButton_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// The flag must be set before Close, because the Closing handler reads it to decide between
    /// hiding and really closing.
    /// </summary>
    internal void RequestRealExit()
    {
        _exitRequested = true;
        Close();
    }

    private void AuthLoginModeButton_Click(object sender, RoutedEventArgs e) => SetAuthMode("login");
    private void AuthRegisterModeButton_Click(object sender, RoutedEventArgs e) => SetAuthMode("register");
    private void AuthResetModeButton_Click(object sender, RoutedEventArgs e) => SetAuthMode("reset");

    /// <summary>
    /// Shows one pane and highlights its button. An unrecognised mode hides all three panes but
    /// still highlights the login button, because the active-button choice falls back to login.
    /// </summary>
    private void SetAuthMode(string mode)
    {
        LoginPane.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
        RegisterPane.Visibility = mode == "register" ? Visibility.Visible : Visibility.Collapsed;
        ResetPane.Visibility = mode == "reset" ? Visibility.Visible : Visibility.Collapsed;
        AuthMessageText.Text = "";
        var buttons = new[] { AuthLoginModeButton, AuthRegisterModeButton, AuthResetModeButton };
        foreach (var button in buttons)
        {
            button.Background = Brush("#F5F7FB");
            button.Foreground = Brush("#52647A");
        }
        var active = mode == "register" ? AuthRegisterModeButton : mode == "reset" ? AuthResetModeButton : AuthLoginModeButton;
        active.Background = Brush("#EEF3FF");
        active.Foreground = (Brush)FindResource("PrimaryBrush");
    }

    /// <summary>
    /// A failed LoginAsync leaves the user on the auth pane with the error text.
    /// RefreshAccountAsync catches its own exceptions, so the catch here mostly sees sign-in
    /// failures.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            AuthMessageText.Text = "请输入邮箱和密码。";
            return;
        }
        try
        {
            SetBusy(true);
            AuthMessageText.Text = "正在登录并同步账号…";
            var result = await _api.LoginAsync(email, password);
            // A new sign-in clears the manual release flag, so background engine work is allowed
            // again for the new session.
            _manualEngineReleased = false;
            _session.SetAuth(result.Token, result.StoreToken, result.Email);
            AuthMessageText.Text = "";
            ShowMain();
            // Busy has to be cleared before RefreshAccountAsync, because that method returns
            // immediately while _busy is true. The second SetBusy(false) in finally does no harm.
            SetBusy(false);
            await RefreshAccountAsync();
        }
        catch (Exception ex)
        {
            AuthMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SendRegisterCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = RegisterEmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            AuthMessageText.Text = "请输入注册邮箱。";
            return;
        }
        try
        {
            SetBusy(true);
            // The text returned by the server is shown as is. An exception shows its message in
            // the same place instead.
            AuthMessageText.Text = await _api.SendRegisterCodeAsync(email);
        }
        catch (Exception ex)
        {
            AuthMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Follows the same sequence as login: validate the fields, call the API, store the tokens,
    /// show the main area, clear busy, then refresh the account.
    /// </summary>
    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = RegisterEmailBox.Text.Trim();
        var code = RegisterCodeBox.Text.Trim();
        var password = RegisterPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(password))
        {
            AuthMessageText.Text = "请填写邮箱、验证码和密码。";
            return;
        }
        try
        {
            SetBusy(true);
            AuthMessageText.Text = "正在注册…";
            var result = await _api.RegisterAsync(email, password, code);
            _manualEngineReleased = false;
            _session.SetAuth(result.Token, result.StoreToken, result.Email);
            ShowMain();
            SetBusy(false);
            await RefreshAccountAsync();
        }
        catch (Exception ex)
        {
            AuthMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SendResetCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = ResetEmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            AuthMessageText.Text = "请输入账号邮箱。";
            return;
        }
        try
        {
            SetBusy(true);
            AuthMessageText.Text = await _api.SendResetCodeAsync(email);
        }
        catch (Exception ex)
        {
            AuthMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = ResetEmailBox.Text.Trim();
        var code = ResetCodeBox.Text.Trim();
        var password = ResetPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(password))
        {
            AuthMessageText.Text = "请填写邮箱、验证码和新密码。";
            return;
        }
        try
        {
            SetBusy(true);
            var message = await _api.ResetPasswordAsync(email, code, password);
            // The reset only changes the password; the user is sent back to the login pane with
            // the email filled in and the password box cleared. The pane is switched first
            // because SetAuthMode clears the message.
            SetAuthMode("login");
            AuthMessageText.Text = message + "，请重新登录。";
            EmailBox.Text = email;
            PasswordBox.Password = "";
        }
        catch (Exception ex)
        {
            AuthMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void HomeNavButton_Click(object sender, RoutedEventArgs e) => ShowPage(HomePage, HomeNavButton);
    private void PlansNavButton_Click(object sender, RoutedEventArgs e) => ShowPage(PlansPage, PlansNavButton);
    /// <summary>
    /// Products are fetched only while _storeLoaded is false, that is on the first visit or after a
    /// failed load. Later visits show the cached cards.
    /// </summary>
    private async void StoreNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(StorePage, StoreNavButton);
        if (!_storeLoaded) await RefreshStoreAsync();
    }
    /// <summary>
    /// Unlike the store page, the account page re-fetches orders and invite data on every visit.
    /// </summary>
    private async void MyNavButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(MyPage, MyNavButton);
        await RefreshMyAsync();
    }
    private void HomeGoPlansButton_Click(object sender, RoutedEventArgs e) => ShowPage(PlansPage, PlansNavButton);
    private async void HomeGoStoreButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(StorePage, StoreNavButton);
        if (!_storeLoaded) await RefreshStoreAsync();
    }

    /// <summary>
    /// Collapses all four pages before showing the requested one, so exactly one page is visible.
    /// It also highlights the matching nav button and scrolls back to the top.
    /// </summary>
    private void ShowPage(FrameworkElement page, Button nav)
    {
        HomePage.Visibility = Visibility.Collapsed;
        PlansPage.Visibility = Visibility.Collapsed;
        StorePage.Visibility = Visibility.Collapsed;
        MyPage.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
        SetNavState(nav);
        MainScroll.ScrollToTop();
    }

    private void SetNavState(Button active)
    {
        foreach (var button in new[] { HomeNavButton, PlansNavButton, StoreNavButton, MyNavButton })
        {
            button.Background = Brush("Transparent");
            button.Foreground = Brush("#A9B8D4");
        }
        active.Background = Brush("#1A2A4A");
        active.Foreground = Brush("#FFFFFF");
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAccountAsync();

    /// <summary>
    /// Re-syncs everything that depends on the account. It keeps the previously selected order if
    /// that order is still usable, otherwise it takes the first usable one. For example, if order A
    /// has expired while B is usable, B is selected, changed becomes true, and a live proxy is
    /// disconnected so traffic does not keep running on the old order.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        if (!_session.IsLoggedIn || _busy) return;
        try
        {
            SetBusy(true);
            HomeMessageText.Text = "正在同步后台套餐…";
            // The earlier selection is captured before anything is fetched, so that a change of
            // order can be detected once the new selection is made.
            var previousOrderNo = _session.SelectedOrderNo;
            _orders = await _api.GetOrdersAsync(_session.Token);
            _affiliateAttribution = await _api.GetAffiliateAttributionAsync(_session.Token);
            // The saved order wins only while it is still usable. Order numbers are compared
            // ignoring case.
            var selected = _orders.FirstOrDefault(x => x.OrderNo.Equals(_session.SelectedOrderNo, StringComparison.OrdinalIgnoreCase) && x.IsUsable);
            selected ??= _orders.FirstOrDefault(x => x.IsUsable);
            if (selected != null)
            {
                _session.SelectOrder(selected.OrderNo);
                _currentPlan = await _api.GetPlanAsync(_session.Token, selected.OrderNo);
            }
            else
            {
                // With no usable order, the selection is cleared and the plan is requested with a
                // null order. The server's Message for that plan then explains the state on the
                // home page.
                _session.SelectOrder("");
                _currentPlan = await _api.GetPlanAsync(_session.Token, null);
            }
            // The comparison ignores case, so "ab12" and "AB12" do not count as a change and do
            // not cause a disconnect.
            var changed = !string.Equals(previousOrderNo, _session.SelectedOrderNo, StringComparison.OrdinalIgnoreCase);
            if (_singBox.IsConnected && (changed || !_currentPlan.Active))
            {
                await _singBox.DisconnectProxyAsync();
                AppendLog("后台套餐状态已变化，ValmeTo 已断开并释放网络引擎。");
            }
            // This second check covers an engine that is prepared but not proxying. When the plan
            // is no longer active, that idle engine is released too.
            if (!_currentPlan.Active && _singBox.IsWarmReady)
            {
                _singBox.Disconnect();
                AppendLog("当前套餐已不可用，已释放常驻网络引擎。");
            }
            UpdatePlanUi();
            RenderPlans();
            HomeMessageText.Text = _currentPlan.Active ? "套餐与流量已同步。" : _currentPlan.Message;
        }
        catch (Exception ex)
        {
            HomeMessageText.Text = ex.Message;
            AppendLog("刷新失败：" + ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Runs after both success and failure and uses whatever _currentPlan holds at that
            // point. Busy is cleared first, so the redraw in ScheduleWarmup enables the connect
            // button.
            if (_session.IsLoggedIn && _currentPlan is { Active: true } && !_singBox.IsConnected)
            {
                ScheduleWarmup();
            }
        }
    }

    /// <summary>
    /// Clears the preparing flag and, when nothing is connected, redraws the unconnected state. The
    /// connect button becomes usable again unless _busy is set.
    /// </summary>
    private void ScheduleWarmup()
    {
        _enginePreparing = false;
        if (!_singBox.IsConnected) SetConnectionUi(false);
    }

    /// <summary>
    /// Prepares the engine in the background for one order, retrying transient failures. Before
    /// each attempt it stops quietly if the window is closing, the engine was released, the user
    /// logged out, the plan is inactive or another order was selected. The method takes ownership
    /// of the warmup source and disposes it in every path.
    /// </summary>
    private async Task WarmCurrentPlanAsync(string orderNo, System.Threading.CancellationTokenSource warmup)
    {
        var ct = warmup.Token;
        Exception? lastError = null;
        try
        {
            // Attempt 0 is the first try, and attempts 1 and 2 are retries, which gives three
            // tries in total.
            for (var attempt = 0; attempt <= MaxBackgroundWarmupRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                if (_closing || _manualEngineReleased || !_session.IsLoggedIn || _currentPlan is not { Active: true })
                    return;
                // Another order may have been selected since this run started. In that case this
                // run ends without changing any UI.
                if (!_session.SelectedOrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
                    return;

                try
                {
                    if (!_singBox.IsConnected)
                    {
                        HomeMessageText.Text = attempt == 0
                            ? "正在后台准备快速连接引擎…"
                            : $"正在自动恢复网络准备（{attempt}/{MaxBackgroundWarmupRetries}）…";
                    }
                    AppendLog(attempt == 0
                        ? "V15.2后台预热：获取当前套餐节点..."
                        : $"V15.2后台恢复：第 {attempt} 次重试，重新获取当前套餐节点...");

                    var profile = await _api.GetConnectionProfileAsync(_session.Token, orderNo, ct);
                    ct.ThrowIfCancellationRequested();
                    // The selection is checked again after the network await, because the user can
                    // switch plans while the profile is being fetched.
                    if (!_session.SelectedOrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
                        return;

                    var node = VlessConfigBuilder.Parse(profile.VlessLink);
                    var config = VlessConfigBuilder.BuildSingBoxConfig(node);
                    AppendLog(attempt == 0
                        ? "V15.2后台预热：创建一次 Windows TUN，后续连接复用。"
                        : $"V15.2后台恢复：执行第 {attempt} 次网络引擎准备。");

                    await _singBox.WarmAsync(config, ct);
                    ct.ThrowIfCancellationRequested();
                    // The user may have connected manually while the engine was warming. The ready
                    // state is shown only if nothing is connected and the same order is still
                    // selected.
                    if (!_singBox.IsConnected && _session.SelectedOrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentNodeText.Text = "当前节点：" + (string.IsNullOrWhiteSpace(node.Name) ? node.Server : node.Name);
                        _everWarmReady = true;
                        SetEngineReadyUi();
                        AppendLog(attempt == 0
                            ? "V15.2后台预热：网络引擎准备完成。"
                            : $"V15.2后台恢复：第 {attempt} 次自动重试成功。");
                    }
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    AppendLog($"V15.2后台准备失败（尝试 {attempt + 1}/{MaxBackgroundWarmupRetries + 1}）：{ex.Message}");
                    if (_closing || _manualEngineReleased || !_session.SelectedOrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
                        return;
                    // Failures mentioning administrator rights, another VPN or TUN, the plan, or
                    // the order do not get better with a retry. The loop stops and shows the
                    // mapped error straight away.
                    if (IsHardWarmupFailure(ex.Message))
                    {
                        SetEngineErrorUi(FriendlyConnectionError(ex.Message));
                        return;
                    }
                    // Once the last allowed attempt has failed, the loop is left so the general
                    // "not finished" error below is shown.
                    if (attempt >= MaxBackgroundWarmupRetries) break;
                    var nextAttempt = attempt + 1;
                    SetEnginePreparingUi($"网络准备遇到临时问题，正在自动重试（{nextAttempt}/{MaxBackgroundWarmupRetries}）…");
                    AppendLog($"V15.2后台恢复：等待后执行第 {nextAttempt} 次自动重试。");
                    // Waits 1200 ms before the first retry and 2200 ms before the second.
                    // Cancelling during the wait raises OperationCanceledException, which goes to
                    // the outer catch.
                    await Task.Delay(nextAttempt == 1 ? 1200 : 2200, ct);
                }
            }
            // Reached only when every attempt failed with a soft error. A hard failure or a
            // successful warmup has already returned.
            SetEngineErrorUi("网络准备暂未完成，可点击“重试连接”。");
            if (lastError != null) AppendLog("V15.2后台准备最终失败：" + lastError.Message);
        }
        catch (OperationCanceledException)
        {
            // The timeout message is shown only if the context is still valid. A cancellation
            // caused by closing, a manual release, logout or a plan switch ends silently.
            if (!_closing && !_manualEngineReleased && _session.IsLoggedIn && _currentPlan is { Active: true } &&
                _session.SelectedOrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
            {
                SetEngineErrorUi("网络准备超时，可点击“重试连接”。");
                AppendLog("V15.2后台准备：超过后台准备时间预算，已停止本轮准备。");
            }
        }
        finally
        {
            // The field is cleared only if it still holds this run's source. A newer warmup stored
            // in the meantime keeps its own reference.
            if (ReferenceEquals(_warmupCts, warmup))
            {
                _warmupCts = null;
                _warmupOrderNo = "";
            }
            warmup.Dispose();
        }
    }

    /// <summary>
    /// Matches the same keywords that FriendlyConnectionError maps to specific advice, so exactly
    /// those messages end the retry loop. A blank message is treated as soft.
    /// </summary>
    private static bool IsHardWarmupFailure(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return message.Contains("管理员权限", StringComparison.OrdinalIgnoreCase)
            || message.Contains("其他 VPN", StringComparison.OrdinalIgnoreCase)
            || message.Contains("其他 TUN", StringComparison.OrdinalIgnoreCase)
            || message.Contains("套餐", StringComparison.OrdinalIgnoreCase)
            || message.Contains("订单", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null plan shows placeholders everywhere. Otherwise the bar shows used over total as a
    /// percentage: 3 GB of 10 GB gives 30. Values over the total are clamped to 100, and a zero
    /// total gives 0, which avoids a division by zero.
    /// </summary>
    private void UpdatePlanUi()
    {
        var p = _currentPlan;
        if (p == null)
        {
            PlanNameText.Text = "暂无可用套餐";
            ExpireText.Text = "有效期：--";
            OrderNoText.Text = "订单：--";
            RemainingText.Text = "--";
            TrafficDetailText.Text = "已用 -- / --";
            TrafficProgress.Value = 0;
            return;
        }
        PlanNameText.Text = string.IsNullOrWhiteSpace(p.PackageName) ? "暂无可用套餐" : p.PackageName;
        ExpireText.Text = "有效期：" + TextOrDash(p.ExpireAt);
        // When the plan carries no order number, the locally selected order is shown instead.
        OrderNoText.Text = "订单：" + TextOrDash(string.IsNullOrWhiteSpace(p.OrderNo) ? _session.SelectedOrderNo : p.OrderNo);
        RemainingText.Text = FormatBytes(p.RemainingBytes);
        TrafficDetailText.Text = "已用 " + FormatBytes(p.UsedBytes) + " / " + FormatBytes(p.TotalBytes);
        TrafficProgress.Value = p.TotalBytes > 0 ? Math.Clamp((double)p.UsedBytes * 100 / p.TotalBytes, 0, 100) : 0;
    }

    /// <summary>
    /// Rebuilds both panels from _orders. Only the history list is filtered. A card matches when
    /// its status, translated by PlanStatusText, equals the filter text, so status "expired"
    /// appears under "已到期".
    /// </summary>
    private void RenderPlans()
    {
        UsablePlansPanel.Children.Clear();
        HistoryPlansPanel.Children.Clear();
        var usable = _orders.Where(x => x.IsUsable).ToList();
        var history = _orders.Where(x => !x.IsUsable).ToList();
        // Before the combo box has a selection, SelectedItem is null and the filter falls back to
        // showing all statuses.
        var historyFilter = PlanStatusFilterComboBox.SelectedItem as string ?? "全部状态";
        if (!historyFilter.Equals("全部状态", StringComparison.OrdinalIgnoreCase))
        {
            history = history.Where(x => PlanStatusText(x.Status).Equals(historyFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (usable.Count == 0)
        {
            UsablePlansPanel.Children.Add(EmptyState("当前没有可使用套餐，可前往商城购买。"));
        }
        else
        {
            foreach (var item in usable)
            {
                UsablePlansPanel.Children.Add(CreatePlanCard(item, true));
            }
        }

        if (history.Count == 0)
        {
            // The empty-state text depends on the filter: unfiltered shows "no history", while a
            // filter names the status that had no records.
            HistoryPlansPanel.Children.Add(EmptyState(historyFilter == "全部状态" ? "暂无历史套餐。" : "没有“" + historyFilter + "”记录。"));
            return;
        }

        foreach (var item in history)
        {
            HistoryPlansPanel.Children.Add(CreatePlanCard(item, false));
        }
    }

    /// <summary>
    /// The null checks let the handler run harmlessly if it fires before these named elements are
    /// assigned. Changing the filter also expands the history section so the filtered result can be
    /// seen.
    /// </summary>
    private void PlanStatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryPlansPanel == null) return;
        if (HistoryPlansExpander != null) HistoryPlansExpander.IsExpanded = true;
        RenderPlans();
    }

    /// <summary>
    /// Usable cards get three columns: details, a 190-wide traffic bar, and the action. History
    /// cards get two. The right panel is always set to column 2, and WPF clamps an out-of-range
    /// column index, so on a history card it lands in the last column.
    /// </summary>
    private Border CreatePlanCard(OrderInfo o, bool usable)
    {
        var card = Card(new Thickness(0, 0, 0, 12));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        if (usable) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = FriendlyPlanName(o.PlanName, usable),
            FontWeight = FontWeights.SemiBold, FontSize = 18,
            Foreground = (Brush)FindResource("TextBrush")
        });
        left.Children.Add(new TextBlock
        {
            Text = $"剩余 {FormatBytes(o.RemainingBytes)}  ·  有效期 {TextOrDash(o.ExpireAt)}",
            Margin = new Thickness(0, 7, 0, 0), Foreground = (Brush)FindResource("MutedBrush")
        });
        left.Children.Add(new TextBlock
        {
            Text = $"订单尾号 {Tail(o.OrderNo)}",
            Margin = new Thickness(0, 4, 0, 0), Foreground = Brush("#8A98AA"), FontSize = 12
        });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        if (usable)
        {
            var trafficPanel = new StackPanel { Margin = new Thickness(16, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
            // Uses the same clamped percentage as the home page. For example, 512 MB used of 2 GB
            // gives 25, which the label formats with "0.#" as "25%".
            var percent = o.TotalBytes > 0 ? Math.Clamp((double)o.UsedBytes * 100 / o.TotalBytes, 0, 100) : 0;
            trafficPanel.Children.Add(new ProgressBar { Height = 7, Minimum = 0, Maximum = 100, Value = percent, Foreground = (Brush)FindResource("AccentBrush") });
            trafficPanel.Children.Add(new TextBlock
            {
                Text = o.TotalBytes > 0 ? $"已用 {percent:0.#}%" : "流量信息 --",
                FontSize = 11, Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetColumn(trafficPanel, 1);
            grid.Children.Add(trafficPanel);
        }

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Only a usable card can count as the current one, so a history order that matches the
        // selected number is not highlighted.
        var selected = o.OrderNo.Equals(_session.SelectedOrderNo, StringComparison.OrdinalIgnoreCase) && usable;
        if (usable)
        {
            // The current plan's button is disabled, so it cannot be selected again. Tag carries
            // the order number into the click handler.
            var button = new Button
            {
                Content = selected ? "当前使用" : "使用此套餐",
                Style = (Style)FindResource(selected ? "GhostButtonStyle" : "SecondaryButtonStyle"),
                IsEnabled = !selected,
                MinWidth = 104,
                Tag = o.OrderNo
            };
            button.Click += async (_, _) =>
            {
                if (button.Tag is string orderNo) await SelectPlanAsync(orderNo);
            };
            right.Children.Add(button);
        }
        else
        {
            right.Children.Add(StatusPill(PlanStatusText(o.Status), PlanStatusColor(o.Status)));
        }
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Validates the new plan with the server before changing anything locally. Any failure is
    /// thrown into the message box, and the previous selection stays. An empty OrderNo in the reply
    /// is accepted, and only a different non-empty number is rejected.
    /// </summary>
    private async Task SelectPlanAsync(string orderNo)
    {
        if (_busy || string.IsNullOrWhiteSpace(orderNo)) return;
        try
        {
            SetBusy(true);
            var plan = await _api.GetPlanAsync(_session.Token, orderNo);
            if (!plan.Active) throw new InvalidOperationException(plan.Message);
            if (!string.IsNullOrWhiteSpace(plan.OrderNo) &&
                !plan.OrderNo.Equals(orderNo, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("后台返回的套餐与选择订单不一致。");
            // Stops the warmup for the previous order. Any exception thrown by Cancel is swallowed
            // so the switch still goes through.
            try { _warmupCts?.Cancel(); } catch { }
            if (_singBox.IsConnected) await _singBox.DisconnectProxyAsync();
            _manualEngineReleased = false;
            _session.SelectOrder(orderNo);
            _currentPlan = plan;
            UpdatePlanUi();
            RenderPlans();
            HomeMessageText.Text = $"已切换为：{plan.PackageName}，正在准备网络…";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "套餐切换失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
            // Runs after both success and failure. After a failure, _currentPlan still holds the
            // previous plan.
            if (_currentPlan is { Active: true } && !_singBox.IsConnected) ScheduleWarmup();
        }
    }

    /// <summary>
    /// Works as a toggle. When connected it disconnects the proxy. Otherwise it connects the
    /// selected order under a single 60-second token that covers both the profile fetch and the
    /// engine connect.
    /// </summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _enginePreparing) return;

        if (_singBox.IsConnected)
        {
            try
            {
                SetBusy(true);
                AppendLog("正在断开代理并完整释放网络引擎...");
                await _singBox.DisconnectProxyAsync();
                HomeMessageText.Text = "已断开，ValmeTo 网络引擎已释放。";
            }
            catch (Exception ex)
            {
                HomeMessageText.Text = ex.Message;
                AppendLog("断开失败：" + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
            return;
        }

        // A missing session sends the user back to sign-in instead of showing an error.
        if (!_session.IsLoggedIn) { ShowAuth(); return; }
        if (_currentPlan == null || !_currentPlan.Active)
        {
            HomeMessageText.Text = _currentPlan?.Message ?? "当前没有可连接套餐。";
            return;
        }
        var orderNo = _session.SelectedOrderNo;
        if (string.IsNullOrWhiteSpace(orderNo))
        {
            HomeMessageText.Text = "请先在“套餐”页面选择一个可用套餐。";
            return;
        }

        // A manual connect clears the manual release flag and cancels any pending automatic
        // recovery before the engine work starts.
        _manualEngineReleased = false;
        CancelAutoRecovery();

        // `using var` disposes the timeout source when the method returns, which happens after the
        // finally block has cleared busy.
        using var flowTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
        var totalWatch = Stopwatch.StartNew();
        try
        {
            SetBusy(true);
            AppendLog("连接 1/3：获取当前套餐节点...");
            HomeMessageText.Text = "正在连接，请稍候…";

            var stageWatch = Stopwatch.StartNew();
            var profile = await _api.GetConnectionProfileAsync(_session.Token, orderNo, flowTimeout.Token);
            AppendLog($"连接计时：节点配置 {stageWatch.ElapsedMilliseconds} ms");

            var node = VlessConfigBuilder.Parse(profile.VlessLink);
            var config = VlessConfigBuilder.BuildSingBoxConfig(node);
            CurrentNodeText.Text = "当前节点：" + (string.IsNullOrWhiteSpace(node.Name) ? node.Server : node.Name);
            AppendLog("套餐：" + profile.PlanName);
            AppendLog("订单：" + profile.OrderNo);
            AppendLog($"节点：{node.Server}:{node.ServerPort}");
            AppendLog("连接 2/3：创建全新双栈代理 TUN...");
            HomeMessageText.Text = "正在创建安全网络连接…";

            stageWatch.Restart();
            await _singBox.ConnectAsync(config, flowTimeout.Token);
            AppendLog($"连接计时：全新TUN创建 + 代理联网验证 {stageWatch.ElapsedMilliseconds} ms");
            _everWarmReady = true;

            AppendLog($"连接 3/3：真实联网验证通过，总耗时 {totalWatch.Elapsed.TotalSeconds:0.0} 秒。");
            HomeMessageText.Text = $"连接成功 · {totalWatch.Elapsed.TotalSeconds:0.0} 秒";
            EngineHintText.Text = "安全连接已建立；断开后会完整释放网络引擎，下一次连接重新创建。";
        }
        catch (OperationCanceledException)
        {
            // On timeout or error, the engine's synchronous Disconnect is called before the
            // failure is reported.
            _singBox.Disconnect();
            HomeMessageText.Text = "整个连接流程超过 60 秒，已取消并恢复网络。";
            AppendLog("连接失败：整个连接流程超过 60 秒，已取消并恢复网络。");
        }
        catch (Exception ex)
        {
            _singBox.Disconnect();
            // Raw errors go to the log. The home message shows the mapped, readable text from
            // FriendlyConnectionError.
            HomeMessageText.Text = FriendlyConnectionError(ex.Message);
            EngineHintText.Text = "连接失败时不会保留代理状态，可放心重试。";
            AppendLog("连接失败：" + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void HandleConnectionChanged(bool connected)
    {
        SetConnectionUi(connected);
    }

    /// <summary>
    /// Picks one of four displays, in this order of precedence: connected, preparing, engine ready,
    /// and plain unconnected. In the unconnected case, the button reads "prepare and connect" only
    /// after a manual release.
    /// </summary>
    private void SetConnectionUi(bool connected)
    {
        if (connected)
        {
            _enginePreparing = false;
            ConnectionStatusText.Text = "已连接";
            ConnectionStatusText.Foreground = (Brush)FindResource("SuccessBrush");
            ConnectButton.Content = "断开连接";
            ConnectButton.IsEnabled = !_busy;
            ConnectionPulse.Fill = Brush("#DDF8EF");
            HomeStateDot.Fill = (Brush)FindResource("SuccessBrush");
            HomeStateChipText.Text = "安全连接已建立";
            SidebarStateDot.Fill = (Brush)FindResource("AccentBrush");
            SidebarStateText.Text = "已连接";
            return;
        }

        ConnectionStatusText.Foreground = (Brush)FindResource("TextBrush");
        ConnectionPulse.Fill = Brush("#DDE6F8");

        if (_enginePreparing)
        {
            ConnectionStatusText.Text = "准备中";
            ConnectButton.Content = "网络准备中…";
            ConnectButton.IsEnabled = false;
            HomeStateDot.Fill = Brush("#5C7CFA");
            HomeStateChipText.Text = "网络准备中";
            SidebarStateDot.Fill = Brush("#5C7CFA");
            SidebarStateText.Text = "准备中";
            return;
        }

        if (_singBox.IsWarmReady)
        {
            ConnectionStatusText.Text = "未连接";
            ConnectButton.Content = "一键连接";
            ConnectButton.IsEnabled = !_busy;
            HomeStateDot.Fill = (Brush)FindResource("AccentBrush");
            HomeStateChipText.Text = "网络已就绪";
            SidebarStateDot.Fill = (Brush)FindResource("AccentBrush");
            SidebarStateText.Text = "待连接";
            return;
        }

        ConnectionStatusText.Text = "未连接";
        ConnectButton.Content = _manualEngineReleased ? "准备并连接" : "一键连接";
        ConnectButton.IsEnabled = !_busy;
        HomeStateDot.Fill = Brush("#8A98AA");
        HomeStateChipText.Text = "未连接";
        SidebarStateDot.Fill = Brush("#74839C");
        SidebarStateText.Text = "未连接";
    }

    /// <summary>
    /// These three helpers return early when connected, so background engine progress never
    /// overwrites the connected display.
    /// </summary>
    private void SetEnginePreparingUi(string message)
    {
        if (_singBox.IsConnected) return;
        _enginePreparing = true;
        HomeMessageText.Text = message;
        EngineHintText.Text = "首次准备会在后台完成；如遇临时网络状态，客户端会自动重试。";
        SetConnectionUi(false);
    }

    private void SetEngineReadyUi()
    {
        if (_singBox.IsConnected) return;
        _enginePreparing = false;
        HomeMessageText.Text = "当前未连接。";
        EngineHintText.Text = "点击连接后创建全新代理 TUN；断开时完整释放网络状态。";
        SetConnectionUi(false);
    }

    /// <summary>
    /// Sets the controls directly instead of going through SetConnectionUi, giving a warning state
    /// whose button reads "retry connection".
    /// </summary>
    private void SetEngineErrorUi(string message)
    {
        if (_singBox.IsConnected) return;
        _enginePreparing = false;
        HomeMessageText.Text = message;
        EngineHintText.Text = "客户端会保留安全的未连接状态；技术详情可在“我的 → 客户端工具 → 连接日志”查看。";
        ConnectionStatusText.Text = "准备未完成";
        ConnectionStatusText.Foreground = Brush("#B7791F");
        ConnectionPulse.Fill = Brush("#FFF2D8");
        ConnectButton.Content = "重试连接";
        ConnectButton.IsEnabled = !_busy;
        HomeStateDot.Fill = Brush("#E5A93D");
        HomeStateChipText.Text = "准备未完成";
        SidebarStateDot.Fill = Brush("#E5A93D");
        SidebarStateText.Text = "准备未完成";
    }

    /// <summary>
    /// Dropping the reference is enough here, because RecoverEngineAsync disposes its own source in
    /// its finally.
    /// </summary>
    private void CancelAutoRecovery()
    {
        try { _autoRecoveryCts?.Cancel(); } catch { }
        _autoRecoveryCts = null;
    }

    /// <summary>
    /// _warmupCts is only cancelled here, not cleared. WarmCurrentPlanAsync clears it and disposes
    /// it when that run ends.
    /// </summary>
    private void CancelBackgroundNetworkWork()
    {
        try { _warmupCts?.Cancel(); } catch { }
        _warmupOrderNo = "";
        CancelAutoRecovery();
    }

    private void ScheduleAutomaticRecovery()
    {
    }

    /// <summary>
    /// Shows the preparing state, waits 900 ms, then gives up if the window is closing, the engine
    /// was released, the user logged out, the plan is inactive, or the engine is already connected
    /// or ready. Otherwise it clears its own source and calls ScheduleWarmup. The source is
    /// disposed on every exit path.
    /// </summary>
    private async Task RecoverEngineAsync(System.Threading.CancellationTokenSource recovery)
    {
        try
        {
            SetEnginePreparingUi("网络引擎异常退出，正在自动恢复…");
            AppendLog("V15自动恢复：检测到常驻网络引擎异常退出。");
            await Task.Delay(900, recovery.Token);
            if (_closing || _manualEngineReleased || !_session.IsLoggedIn || _currentPlan is not { Active: true } || _singBox.IsConnected || _singBox.IsWarmReady)
                return;
            AppendLog("V15自动恢复：重新准备网络引擎。");
            if (ReferenceEquals(_autoRecoveryCts, recovery)) _autoRecoveryCts = null;
            ScheduleWarmup();
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(_autoRecoveryCts, recovery)) _autoRecoveryCts = null;
            recovery.Dispose();
        }
    }

    /// <summary>
    /// Maps raw engine or API errors to user-facing advice by keyword. Messages about the plan or
    /// order are passed through unchanged because they already explain themselves, and anything
    /// else gets a generic retry text.
    /// </summary>
    private static string FriendlyConnectionError(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "连接失败，请重试。";
        if (message.Contains("管理员权限", StringComparison.OrdinalIgnoreCase))
            return "需要管理员权限，请关闭兔子云后以管理员身份重新打开。";
        if (message.Contains("其他 VPN", StringComparison.OrdinalIgnoreCase) || message.Contains("其他 TUN", StringComparison.OrdinalIgnoreCase))
            return "检测到其他 VPN 正在占用网络，请先退出其他 VPN 后重试。";
        if (message.Contains("套餐", StringComparison.OrdinalIgnoreCase) || message.Contains("订单", StringComparison.OrdinalIgnoreCase))
            return message;
        return "连接失败，请重试；如持续失败，可在“我的 → 客户端工具 → 连接日志”查看详情。";
    }

    private async void RefreshStoreButton_Click(object sender, RoutedEventArgs e) => await RefreshStoreAsync();

    /// <summary>
    /// On failure, the panel shows the error and _storeLoaded stays false, so the next visit to the
    /// store page tries again.
    /// </summary>
    private async Task RefreshStoreAsync()
    {
        if (_busy) return;
        try
        {
            SetBusy(true);
            StoreMessageText.Text = "正在读取后台商品…";
            _storeProducts = await _api.GetStoreProductsAsync();
            RenderStoreProducts();
            _storeLoaded = true;
            StoreMessageText.Text = _storeProducts.Count > 0 ? "商品已同步。" : "后台暂无可购买商品。";
        }
        catch (Exception ex)
        {
            StoreMessageText.Text = ex.Message;
            StoreProductsPanel.Children.Clear();
            StoreProductsPanel.Children.Add(EmptyState("商城加载失败：" + ex.Message));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Each product card shows its title, its price, a description cut to 72 characters and up to
    /// three active SKU titles. Tag hands the whole product to the buy handler.
    /// </summary>
    private void RenderStoreProducts()
    {
        StoreProductsPanel.Children.Clear();
        if (_storeProducts.Count == 0)
        {
            StoreProductsPanel.Children.Add(EmptyState("后台暂无可购买套餐。"));
            return;
        }
        foreach (var p in _storeProducts)
        {
            var card = Card(new Thickness(0, 0, 0, 12));
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = p.Title, FontSize = 19, FontWeight = FontWeights.SemiBold });
            left.Children.Add(new TextBlock
            {
                Text = CurrencyText(p.PriceAmount, p.Currency),
                FontSize = 23, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("PrimaryBrush"), Margin = new Thickness(0, 7, 0, 0)
            });
            if (!string.IsNullOrWhiteSpace(p.Description))
            {
                left.Children.Add(new TextBlock
                {
                    Text = CompactText(p.Description, 72),
                    TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush"),
                    FontSize = 12, Margin = new Thickness(0, 7, 20, 0), MaxWidth = 560
                });
            }
            // Distinct removes SKUs that share a title before the first three are taken. For
            // example, active titles A, A, B, C, D produce "A · B · C".
            var detailLines = p.Skus.Where(x => x.Active).Select(x => x.Title).Distinct().Take(3).ToArray();
            if (detailLines.Length > 0)
            {
                left.Children.Add(new TextBlock
                {
                    Text = string.Join("  ·  ", detailLines), Foreground = Brush("#59708D"),
                    FontSize = 12, Margin = new Thickness(0, 8, 0, 0)
                });
            }
            Grid.SetColumn(left, 0);
            g.Children.Add(left);
            var buy = new Button
            {
                Content = "选择套餐", Style = (Style)FindResource("SecondaryButtonStyle"),
                MinWidth = 105, VerticalAlignment = VerticalAlignment.Center, Tag = p
            };
            buy.Click += async (_, _) =>
            {
                if (buy.Tag is StoreProduct product) await StartPurchaseAsync(product);
            };
            Grid.SetColumn(buy, 1);
            g.Children.Add(buy);
            card.Child = g;
            StoreProductsPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Fetches the current product detail and fills the SKU box with active SKUs. Setting
    /// SelectedIndex raises SkuComboBox_SelectionChanged while _busy is still true, so that handler
    /// returns. The checkout is therefore loaded explicitly further down, after the finally has
    /// cleared busy.
    /// </summary>
    private async Task StartPurchaseAsync(StoreProduct product)
    {
        if (_busy) return;
        try
        {
            SetBusy(true);
            StoreMessageText.Text = "正在读取最新商品信息…";
            _selectedProduct = await _api.GetProductDetailAsync(product.Slug);
            CheckoutProductText.Text = _selectedProduct.Title;
            CheckoutDescriptionText.Text = CompactText(FirstNonEmpty(_selectedProduct.Description, _selectedProduct.Content, "请选择套餐规格。"), 120);
            SkuComboBox.ItemsSource = _selectedProduct.Skus.Where(x => x.Active).ToList();
            SkuComboBox.SelectedIndex = SkuComboBox.Items.Count > 0 ? 0 : -1;
            PaymentResultPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            StoreMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }

        // Runs after the finally, when _busy is clear, so the busy guard in LoadCheckoutAsync does
        // not skip it.
        if (SkuComboBox.SelectedItem is StoreSku)
        {
            await LoadCheckoutAsync();
        }
    }

    /// <summary>
    /// Reacts only to SKU changes made while idle. Changes made during StartPurchaseAsync are
    /// ignored here because _busy is set.
    /// </summary>
    private async void SkuComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_busy || _selectedProduct == null || SkuComboBox.SelectedItem is not StoreSku) return;
        await LoadCheckoutAsync();
    }

    /// <summary>
    /// Fetches the price preview first, then the payment channels for the payable amount. The order
    /// number is passed as empty because no order exists yet. SetBusy(false) in finally works out
    /// the pay button's final state from the current selections.
    /// </summary>
    private async Task LoadCheckoutAsync()
    {
        if (_selectedProduct == null || SkuComboBox.SelectedItem is not StoreSku sku) return;
        try
        {
            SetBusy(true);
            CreatePayButton.IsEnabled = false;
            StoreMessageText.Text = "正在计算订单金额…";
            _checkoutPreview = await _api.PreviewOrderAsync(
                _session.EffectiveStoreToken,
                _selectedProduct.ProductId,
                sku.Id,
                sku.FulfillmentType,
                _affiliateAttribution.Code,
                _affiliateAttribution.VisitorKey);

            CheckoutAmountText.Text = CurrencyText(_checkoutPreview.PayableAmount, _checkoutPreview.Currency);
            // The discount part appears only when the amount parses above zero. "5.00" shows it,
            // while "", "0" or unparsable text hide it.
            CheckoutPricingText.Text = $"原价 {CurrencyText(_checkoutPreview.SubtotalAmount, _checkoutPreview.Currency)}"
                + (DecimalValue(_checkoutPreview.DiscountAmount) > 0 ? $"  ·  优惠 {CurrencyText(_checkoutPreview.DiscountAmount, _checkoutPreview.Currency)}" : "");

            var channels = await _api.GetPaymentChannelsAsync(
                _session.EffectiveStoreToken,
                _checkoutPreview.PayableAmount,
                "",
                _selectedProduct.ProductId,
                sku.Id,
                sku.FulfillmentType);
            PaymentChannelComboBox.ItemsSource = channels;
            PaymentChannelComboBox.SelectedIndex = channels.Count > 0 ? 0 : -1;
            CreatePayButton.IsEnabled = channels.Count > 0;
            StoreMessageText.Text = channels.Count > 0 ? "请选择支付方式并确认购买。" : "当前没有可用支付方式。";
        }
        catch (Exception ex)
        {
            StoreMessageText.Text = StoreAuthHint(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Asks for confirmation with the previewed amount, or with the SKU price if no preview exists,
    /// before creating the order. After payment the store orders are refreshed, and the account too
    /// if the order was already paid.
    /// </summary>
    private async void CreatePayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _selectedProduct == null || SkuComboBox.SelectedItem is not StoreSku sku || PaymentChannelComboBox.SelectedItem is not PaymentChannel channel) return;
        var amount = _checkoutPreview?.PayableAmount ?? sku.PriceAmount;
        var confirm = MessageBox.Show(this,
            $"确认购买：{_selectedProduct.Title}\n规格：{sku.Title}\n应付：{CurrencyText(amount, _checkoutPreview?.Currency ?? sku.Currency)}\n支付：{channel.Name}",
            "确认订单", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        try
        {
            SetBusy(true);
            StoreMessageText.Text = "正在创建订单…";
            var result = await _api.CreateOrderAndPayAsync(
                _session.EffectiveStoreToken,
                _selectedProduct.ProductId,
                sku.Id,
                sku.FulfillmentType,
                channel.Id,
                _affiliateAttribution.Code,
                _affiliateAttribution.VisitorKey);
            ShowPaymentResult(result);
            StoreMessageText.Text = result.OrderPaid ? "支付已确认，正在等待套餐开通。" : result.Message;
            await RefreshStoreOrdersCoreAsync();
            // RefreshAccountAsync would return at once while _busy is true, so the wrapper briefly
            // lifts busy around it.
            if (result.OrderPaid) await RefreshAccountAfterBusyAsync();
        }
        catch (Exception ex)
        {
            StoreMessageText.Text = StoreAuthHint(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Keeps the result in _lastPayment so the open and copy buttons can act on it later. The open
    /// button is shown only when a pay URL exists.
    /// </summary>
    private void ShowPaymentResult(PaymentResult result)
    {
        _lastPayment = result;
        PaymentResultPanel.Visibility = Visibility.Visible;
        PaymentOrderNoText.Text = "订单：" + TextOrDash(result.OrderNo);
        PaymentInfoText.Text = BuildPaymentInfo(result);
        OpenPaymentButton.Visibility = string.IsNullOrWhiteSpace(result.PayUrl) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPayment == null || string.IsNullOrWhiteSpace(_lastPayment.PayUrl)) return;
        OpenUrl(_lastPayment.PayUrl);
    }

    /// <summary>
    /// Copies the most useful item available: the QR code text first, then the pay URL, then the
    /// order number.
    /// </summary>
    private void CopyPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPayment == null) return;
        var text = FirstNonEmpty(_lastPayment.QrCode, _lastPayment.PayUrl, _lastPayment.OrderNo);
        if (string.IsNullOrWhiteSpace(text)) return;
        Clipboard.SetText(text);
        StoreMessageText.Text = "支付信息已复制。";
    }

    /// <summary>
    /// Both refresh methods check _busy themselves and clear it before returning, so running them
    /// one after the other works.
    /// </summary>
    private async void PaymentRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RefreshMyAsync();
        await RefreshAccountAsync();
        StoreMessageText.Text = "订单与套餐状态已刷新。";
    }

    private async void RefreshMyOrdersButton_Click(object sender, RoutedEventArgs e) => await RefreshMyAsync();

    /// <summary>
    /// Both requests start before either is awaited, so they run at the same time. Each await has
    /// its own try, so a failed order list still lets the invite data render, and the other way
    /// round.
    /// </summary>
    private async Task RefreshMyAsync()
    {
        if (!_session.IsLoggedIn || _busy) return;
        try
        {
            SetBusy(true);
            var ordersTask = _api.GetStoreOrdersAsync(_session.EffectiveStoreToken);
            var inviteTask = _api.GetInviteInfoAsync(_session.Token);

            try
            {
                _storeOrders = await ordersTask;
                RenderMyOrders();
            }
            catch (Exception orderEx)
            {
                MyOrdersPanel.Children.Clear();
                MyOrdersPanel.Children.Add(EmptyState(StoreAuthHint(orderEx.Message)));
            }

            try
            {
                _inviteInfo = await inviteTask;
                InviteCodeText.Text = "邀请码：" + TextOrDash(_inviteInfo.InviteCode);
                InviteCommissionText.Text = "累计佣金：" + TextOrDash(_inviteInfo.Commission);
                CheckinButton.Content = _inviteInfo.CheckedIn ? "今日已签到" : "每日签到";
                CheckinButton.IsEnabled = !_inviteInfo.CheckedIn;
                InviteMessageText.Text = "邀请信息与后台同步。";
            }
            catch (Exception inviteEx)
            {
                InviteMessageText.Text = "邀请信息读取失败：" + inviteEx.Message;
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Takes no busy guard and sets no busy state. Its callers already hold busy and clear it
    /// themselves.
    /// </summary>
    private async Task RefreshStoreOrdersCoreAsync()
    {
        try
        {
            _storeOrders = await _api.GetStoreOrdersAsync(_session.EffectiveStoreToken);
            RenderMyOrders();
        }
        catch (Exception ex)
        {
            MyOrdersPanel.Children.Clear();
            MyOrdersPanel.Children.Add(EmptyState(StoreAuthHint(ex.Message)));
        }
    }

    /// <summary>
    /// Shows at most _orderDisplayLimit matching orders. With 20 matches and a limit of 8, eight
    /// rows are shown and "load more" is visible. After two clicks the limit is 24, all 20 rows
    /// show and the button hides. Pending orders get pay and cancel buttons, while the others get a
    /// status pill.
    /// </summary>
    private void RenderMyOrders()
    {
        MyOrdersPanel.Children.Clear();
        var filter = OrderStatusFilterComboBox.SelectedItem as string ?? "全部订单";
        var filtered = _storeOrders.Where(x => OrderMatchesFilter(x, filter)).ToList();
        if (filtered.Count == 0)
        {
            MyOrdersPanel.Children.Add(EmptyState(filter == "全部订单" ? "暂无商城订单。" : "没有“" + filter + "”订单。"));
            LoadMoreOrdersButton.Visibility = Visibility.Collapsed;
            return;
        }

        var visible = filtered.Take(_orderDisplayLimit).ToList();
        foreach (var o in visible)
        {
            var row = new Border
            {
                BorderBrush = Brush("#EDF0F6"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 11, 0, 11)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = o.Title, FontWeight = FontWeights.SemiBold, FontSize = 14 });
            left.Children.Add(new TextBlock
            {
                Text = $"{Tail(o.OrderNo)}  ·  {CurrencyText(o.TotalAmount, o.Currency)}  ·  {OrderStatusText(o.Status)}",
                Foreground = (Brush)FindResource("MutedBrush"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0)
            });
            grid.Children.Add(left);

            if (o.IsPending)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                var pay = new Button
                {
                    Content = "继续支付", Style = (Style)FindResource("SecondaryButtonStyle"),
                    Padding = new Thickness(12, 7, 12, 7), Tag = o
                };
                pay.Click += async (_, _) =>
                {
                    if (pay.Tag is StoreOrderSummary order) await ContinuePaymentAsync(order);
                };
                var cancel = new Button
                {
                    Content = "取消", Style = (Style)FindResource("GhostButtonStyle"),
                    Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(7, 0, 0, 0), Tag = o
                };
                cancel.Click += async (_, _) =>
                {
                    if (cancel.Tag is StoreOrderSummary order) await CancelStoreOrderAsync(order);
                };
                actions.Children.Add(pay);
                actions.Children.Add(cancel);
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
            }
            else
            {
                var pill = StatusPill(OrderStatusText(o.Status), OrderStatusColor(o.Status));
                Grid.SetColumn(pill, 1);
                grid.Children.Add(pill);
            }
            row.Child = grid;
            MyOrdersPanel.Children.Add(row);
        }
        LoadMoreOrdersButton.Visibility = filtered.Count > _orderDisplayLimit ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resets paging so a new filter starts from the first 8. The null check covers the event
    /// firing before the panel is assigned.
    /// </summary>
    private void OrderStatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _orderDisplayLimit = 8;
        if (MyOrdersPanel != null) RenderMyOrders();
    }

    private void LoadMoreOrdersButton_Click(object sender, RoutedEventArgs e)
    {
        _orderDisplayLimit += 8;
        RenderMyOrders();
    }

    /// <summary>
    /// Compares translated status text. The "处理中" (processing) filter groups paid, delivering and
    /// delivered orders. Statuses outside the list, such as failed, appear only under "全部订单" (all
    /// orders), and an unknown filter matches everything.
    /// </summary>
    private static bool OrderMatchesFilter(StoreOrderSummary order, string filter)
    {
        if (filter == "全部订单") return true;
        var text = OrderStatusText(order.Status);
        return filter switch
        {
            "待支付" => text == "待支付",
            "处理中" => text is "已支付" or "交付中" or "已交付",
            "已完成" => text == "已完成",
            "已取消" => text == "已取消",
            "已退款" => text == "已退款",
            _ => true
        };
    }

    /// <summary>
    /// Requests channels for this order's amount and number. If the chooser is dismissed, the
    /// method returns silently, and finally still clears busy. On success it switches to the store
    /// page, where the payment result panel lives.
    /// </summary>
    private async Task ContinuePaymentAsync(StoreOrderSummary order)
    {
        if (_busy) return;
        try
        {
            SetBusy(true);
            var channels = await _api.GetPaymentChannelsAsync(_session.EffectiveStoreToken, order.TotalAmount, order.OrderNo);
            if (channels.Count == 0) throw new InvalidOperationException("当前没有可用支付方式。");
            var selected = ChoosePaymentChannel(channels);
            if (selected == null) return;
            var result = await _api.CreatePaymentAsync(_session.EffectiveStoreToken, order.OrderNo, selected.Id);
            ShowPage(StorePage, StoreNavButton);
            ShowPaymentResult(result);
            StoreMessageText.Text = result.Message;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, StoreAuthHint(ex.Message), "继续支付", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Skips the dialog when only one channel exists. Otherwise OK sets DialogResult to true, which
    /// closes the modal window. Closing it any other way returns null.
    /// </summary>
    private PaymentChannel? ChoosePaymentChannel(IReadOnlyList<PaymentChannel> channels)
    {
        if (channels.Count == 1) return channels[0];
        var combo = new ComboBox
        {
            ItemsSource = channels, DisplayMemberPath = nameof(PaymentChannel.Name),
            SelectedIndex = 0, Margin = new Thickness(0, 10, 0, 14), MinWidth = 280
        };
        var ok = new Button { Content = "确认支付方式", Style = (Style)FindResource("PrimaryButtonStyle") };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "选择支付方式", FontSize = 19, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(combo);
        panel.Children.Add(ok);
        var dialog = new Window
        {
            Owner = this, Title = "选择支付方式", Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Background = Brush("#F5F7FC")
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        return dialog.ShowDialog() == true ? combo.SelectedItem as PaymentChannel : null;
    }

    /// <summary>
    /// The confirmation comes before busy is set, so declining changes nothing. After a successful
    /// cancel, the order list is reloaded.
    /// </summary>
    private async Task CancelStoreOrderAsync(StoreOrderSummary order)
    {
        if (_busy) return;
        var confirm = MessageBox.Show(this, "确定取消订单 " + order.OrderNo + "？", "取消订单", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            SetBusy(true);
            await _api.CancelOrderAsync(_session.EffectiveStoreToken, order.OrderNo);
            await RefreshStoreOrdersCoreAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "取消订单失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void CopyInviteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_inviteInfo == null || string.IsNullOrWhiteSpace(_inviteInfo.InviteUrl))
        {
            InviteMessageText.Text = "暂无可复制的邀请链接。";
            return;
        }
        Clipboard.SetText(_inviteInfo.InviteUrl);
        InviteMessageText.Text = "邀请链接已复制。";
    }

    /// <summary>
    /// After a successful check-in the button is disabled locally. RefreshMyAsync later re-derives
    /// its state from the server's CheckedIn value.
    /// </summary>
    private async void CheckinButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true);
            InviteMessageText.Text = await _api.CheckinAsync(_session.Token);
            CheckinButton.Content = "今日已签到";
            CheckinButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            InviteMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only the new password is validated locally, with a minimum of 6 characters. The old password
    /// may be empty and is left for the server to check.
    /// </summary>
    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var oldPassword = OldPasswordBox.Password;
        var newPassword = NewPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
        {
            PasswordMessageText.Text = "新密码至少需要 6 位。";
            return;
        }
        try
        {
            SetBusy(true);
            PasswordMessageText.Text = await _api.ChangePasswordAsync(_session.EffectiveStoreToken, _session.Token, oldPassword, newPassword);
            OldPasswordBox.Password = "";
            NewPasswordBox.Password = "";
        }
        catch (Exception ex)
        {
            PasswordMessageText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only the health check goes over the network, with a 6-second timeout. The remaining lines
    /// are read from local state.
    /// </summary>
    private async void RunDiagnosisButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true);
            DiagnosisText.Text = "正在诊断…";
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
            var apiOk = await _api.HealthAsync(cts.Token);
            DiagnosisText.Text = $"Rabbit API：{(apiOk ? "正常" : "异常")}\n"
                + $"VPN 状态：{(_singBox.IsConnected ? "已连接" : "未连接")}\n"
                + $"当前套餐：{TextOrDash(_currentPlan?.PackageName)}\n"
                + $"当前订单：{Tail(_session.SelectedOrderNo)}";
        }
        catch (Exception ex)
        {
            DiagnosisText.Text = "诊断失败：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Has no busy guard, so it works during other operations. The flag is set first so any running
    /// warmup or recovery stops at its next check. The redraw then shows the unconnected state with
    /// the "prepare and connect" label.
    /// </summary>
    private void ReleaseEngineButton_Click(object sender, RoutedEventArgs e)
    {
        _manualEngineReleased = true;
        _enginePreparing = false;
        CancelBackgroundNetworkWork();
        _singBox.Disconnect();
        SetConnectionUi(false);
        HomeMessageText.Text = "网络引擎已完全释放，系统网络不再经过 ValmeTo TUN。";
        DiagnosisText.Text = "ValmeTo TUN 已释放；需要使用其他 VPN 时可执行此操作。";
        AppendLog("V15：已手动释放常驻网络引擎。");
    }

    private void OpenWebsiteButton_Click(object sender, RoutedEventArgs e) => OpenUrl("https://website.example");
    private void CopyLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(LogBox.Text)) Clipboard.SetText(LogBox.Text);
        DiagnosisText.Text = "连接日志已复制。";
    }
    private void ClearLogButton_Click(object sender, RoutedEventArgs e) { LogBox.Clear(); DiagnosisText.Text = "连接日志已清空。"; }

    /// <summary>
    /// Releases the engine the same way a manual release does, then clears the stored session and
    /// the cached orders, products, plan and payment before returning to sign-in.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        _manualEngineReleased = true;
        CancelBackgroundNetworkWork();
        _singBox.Disconnect();
        _session.ClearAuth();
        _orders = Array.Empty<OrderInfo>();
        _storeOrders = Array.Empty<StoreOrderSummary>();
        _storeProducts = Array.Empty<StoreProduct>();
        _currentPlan = null; _storeLoaded = false; _selectedProduct = null; _lastPayment = null;
        _affiliateAttribution = new AffiliateAttribution("", "");
        ShowAuth();
    }

    /// <summary>
    /// Always opens on the login pane, because SetAuthMode("login") also clears any leftover auth
    /// message.
    /// </summary>
    private void ShowAuth()
    {
        AuthPanel.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Collapsed;
        MainScroll.Visibility = Visibility.Collapsed;
        SidebarEmailText.Text = "未登录";
        SidebarStateText.Text = "未登录";
        SidebarStateDot.Fill = Brush("#74839C");
        SetAuthMode("login");
    }

    /// <summary>
    /// Clears the manual release flag, opens the home page, and draws the connection state from the
    /// engine's live IsConnected value.
    /// </summary>
    private void ShowMain()
    {
        _manualEngineReleased = false;
        AuthPanel.Visibility = Visibility.Collapsed;
        MainScroll.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Visible;
        SidebarEmailText.Text = _session.Email;
        MyEmailText.Text = _session.Email;
        ShowPage(HomePage, HomeNavButton);
        SetConnectionUi(_singBox.IsConnected);
    }

    /// <summary>
    /// Lifts busy so the guard in RefreshAccountAsync lets it run, then restores busy in finally so
    /// the caller's own finally still ends the busy period.
    /// </summary>
    private async Task RefreshAccountAfterBusyAsync()
    {
        SetBusy(false);
        try { await RefreshAccountAsync(); }
        finally { SetBusy(true); }
    }

    /// <summary>
    /// The pay button is enabled only when idle and when a product, a SKU and a payment channel are
    /// all selected. The null checks allow the method to be called before CreatePayButton is
    /// assigned.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        ConnectButton.IsEnabled = !busy && !_enginePreparing;
        if (CreatePayButton != null && !busy)
            CreatePayButton.IsEnabled = _selectedProduct != null && SkuComboBox.SelectedItem is StoreSku && PaymentChannelComboBox.SelectedItem is PaymentChannel;
        else if (CreatePayButton != null)
            CreatePayButton.IsEnabled = false;
    }

    private Border Card(Thickness margin) => new() { Style = (Style)FindResource("CardStyle"), Margin = margin };

    private Border EmptyState(string text)
    {
        return new Border
        {
            Background = Brush("#F8FAFD"), BorderBrush = Brush("#E7EBF2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush") }
        };
    }

    /// <summary>
    /// The fill uses alpha 24 and the border alpha 48, out of 255, while the text keeps full
    /// opacity. For example, "#EF5A67" gives a faint red pill with a stronger outline and solid red
    /// text.
    /// </summary>
    private Border StatusPill(string text, string color)
    {
        return new Border
        {
            Background = BrushWithAlpha(color, 24), BorderBrush = BrushWithAlpha(color, 48),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, Foreground = Brush(color), FontSize = 12, FontWeight = FontWeights.SemiBold }
        };
    }

    /// <summary>
    /// An empty name, or the bare generic word "套餐" (plan), is replaced by a label that depends on
    /// whether the card is in the usable or the history list.
    /// </summary>
    private static string FriendlyPlanName(string? raw, bool usable)
    {
        var text = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text) || text == "套餐") return usable ? "可用套餐" : "历史套餐";
        return text;
    }

    /// <summary>
    /// Turns line breaks into spaces, collapses repeated spaces, then truncates. With maxLength 72
    /// and 100 characters of text, it keeps the first 71 characters, trimmed, plus "…". A maxLength
    /// of 0 or less returns the text uncut.
    /// </summary>
    private static string CompactText(string? raw, int maxLength)
    {
        var text = (raw ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        while (text.Contains("  ", StringComparison.Ordinal)) text = text.Replace("  ", " ", StringComparison.Ordinal);
        if (maxLength <= 0 || text.Length <= maxLength) return text;
        return text[..Math.Max(1, maxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// The substring tests run in order, so "refund_cancelled" reads as refunded because refund is
    /// tested first. Only the exact values ready, active or usable map to usable. Any other
    /// non-empty value is returned in its original casing, and an empty value means not usable.
    /// </summary>
    private static string PlanStatusText(string? raw)
    {
        var text = (raw ?? "").Trim().ToLowerInvariant();
        return text switch
        {
            _ when text.Contains("refund") => "已退款",
            _ when text.Contains("cancel") => "已取消",
            _ when text.Contains("expire") => "已到期",
            _ when text.Contains("exhaust") => "流量用尽",
            _ when text.Contains("disable") => "已停用",
            _ when text.Contains("provision") || text.Contains("sync") => "配置中",
            "ready" or "active" or "usable" => "可使用",
            _ when !string.IsNullOrWhiteSpace(raw) => raw!,
            _ => "不可使用"
        };
    }

    /// <summary>
    /// Colour groups follow the same substring keywords as PlanStatusText: red for refund, cancel
    /// and disable, amber for expire and exhaust, blue for provisioning or sync, grey otherwise.
    /// </summary>
    private static string PlanStatusColor(string? raw)
    {
        var text = (raw ?? "").ToLowerInvariant();
        if (text.Contains("refund") || text.Contains("cancel") || text.Contains("disable")) return "#EF5A67";
        if (text.Contains("expire") || text.Contains("exhaust")) return "#F59E0B";
        if (text.Contains("provision") || text.Contains("sync")) return "#4F7CFF";
        return "#7A899D";
    }

    /// <summary>
    /// Unlike the plan mapping, these are exact matches after trimming and lower-casing. "Paid "
    /// maps to already paid, an unknown value is returned as given, and an empty value becomes
    /// unknown.
    /// </summary>
    private static string OrderStatusText(string? raw)
    {
        var text = (raw ?? "").Trim().ToLowerInvariant();
        return text switch
        {
            "pending" or "created" or "pending_payment" or "unpaid" => "待支付",
            "paid" => "已支付",
            "syncing" or "processing" or "provisioning" => "交付中",
            "delivered" or "fulfilled" => "已交付",
            "success" or "completed" or "finished" => "已完成",
            "cancelled" or "canceled" => "已取消",
            "refund" or "refunded" => "已退款",
            "failed" => "失败",
            _ => string.IsNullOrWhiteSpace(raw) ? "未知" : raw
        };
    }

    /// <summary>
    /// Uses the same status groups as OrderStatusText: green for finished, blue for in progress,
    /// amber for awaiting payment, red for cancelled, refunded or failed.
    /// </summary>
    private static string OrderStatusColor(string? raw)
    {
        var text = (raw ?? "").Trim().ToLowerInvariant();
        return text switch
        {
            "completed" or "delivered" or "fulfilled" or "finished" or "success" => "#12B981",
            "syncing" or "paid" or "processing" or "provisioning" => "#4F7CFF",
            "pending" or "created" or "pending_payment" or "unpaid" => "#F59E0B",
            "cancelled" or "canceled" or "refunded" or "refund" or "failed" => "#EF5A67",
            _ => "#7A899D"
        };
    }

    /// <summary>
    /// Adds only the fields that are present, one per line. A result with none of them produces an
    /// empty string.
    /// </summary>
    private static string BuildPaymentInfo(PaymentResult p)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Amount)) lines.Add("金额：" + CurrencyText(p.Amount, p.Currency));
        if (!string.IsNullOrWhiteSpace(p.ChannelType)) lines.Add("方式：" + p.ChannelType);
        if (!string.IsNullOrWhiteSpace(p.ExpiresAt)) lines.Add("支付有效期：" + p.ExpiresAt);
        if (!string.IsNullOrWhiteSpace(p.QrCode)) lines.Add("支付码：" + p.QrCode);
        if (!string.IsNullOrWhiteSpace(p.Message)) lines.Add(p.Message);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A message containing "401", the word for login, or "token" in any case gets a hint to sign
    /// out and back in so the store credentials are re-synced. Other messages are returned
    /// unchanged.
    /// </summary>
    private static string StoreAuthHint(string message)
    {
        if (message.Contains("401") || message.Contains("登录") || message.Contains("token", StringComparison.OrdinalIgnoreCase))
            return message + "。如这是升级后的旧登录会话，请退出账号并重新登录一次，以同步商城凭证。";
        return message;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50. Null or
    /// unparsable text gives 0.
    /// </summary>
    private static decimal DecimalValue(string? value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// A missing currency defaults to CNY. Known codes become symbols, and any other code becomes a
    /// prefix, so ("9.90", "jpy") gives "JPY 9.90". The amount text is trimmed but not reformatted.
    /// </summary>
    private static string CurrencyText(string? amount, string? currency)
    {
        if (string.IsNullOrWhiteSpace(amount)) return "--";
        var c = (currency ?? "CNY").Trim().ToUpperInvariant();
        var symbol = c switch { "CNY" or "RMB" => "¥", "USD" => "$", "EUR" => "€", _ => c + " " };
        return symbol + amount.Trim();
    }

    /// <summary>
    /// Prefixes each line with the local time as HH:mm:ss and skips blank lines. It updates a
    /// control directly, so it has to run on the UI thread.
    /// </summary>
    private void AppendLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Uses binary units with up to two decimals. For example, 1572864 gives "1.5 MB" and 1023
    /// gives "1023 B", while a negative value shows "--".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "--";
        return bytes switch
        {
            >= 1024L * 1024 * 1024 * 1024 => $"{bytes / 1099511627776.0:0.##} TB",
            >= 1024L * 1024 * 1024 => $"{bytes / 1073741824.0:0.##} GB",
            >= 1024L * 1024 => $"{bytes / 1048576.0:0.##} MB",
            >= 1024L => $"{bytes / 1024.0:0.##} KB",
            _ => $"{bytes} B"
        };
    }

    private static string TextOrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "--" : s.Trim();
    /// <summary>
    /// Keeps the last six characters, so "ABCDEFGHIJ" shows as "EFGHIJ". Strings of six characters
    /// or fewer are shown whole.
    /// </summary>
    private static string Tail(string? s) => string.IsNullOrWhiteSpace(s) ? "--" : (s.Length > 6 ? s[^6..] : s);
    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank or
    /// null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "";

    /// <summary>
    /// ColorConverter accepts both hex strings and named colours such as "Transparent". A string it
    /// cannot parse throws.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// The colour is a struct copy, so setting A changes only this brush's colour.
    /// </summary>
    private static SolidColorBrush BrushWithAlpha(string hex, byte alpha)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex); c.A = alpha; return new SolidColorBrush(c);
    }

    /// <summary>
    /// With UseShellExecute the URL opens in the system's default handler. Any failure to start it
    /// is swallowed without a message.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
