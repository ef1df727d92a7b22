/*
 * Runs the settings and control window for the monitoring agent's Windows service. The window lays
 * out a platform readiness table, service status, portal connection settings, installed component
 * versions and manual send buttons. A two-second timer calls RefreshStatus, which reads three
 * sources: the service controller, the outbox directory and the runtime status JSON file written
 * by the service. It then turns buttons on or off from what it finds. Every button handler runs
 * inside WithBusyUiAsync, which disables the buttons, shows any exception in a message box, and
 * then re-enables the buttons and refreshes. Settings and manual send requests reach the service
 * through the configuration store and the request store.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;
using ObvoTro.AutonomicMonitoring.Common;

namespace ObvoTro.AutonomicMonitoring.Gui;

/// <summary>
/// Holds all window state in fields. The async handlers touch that state only after awaits that
/// resume on the WinForms synchronization context, so controls are only changed on the UI thread.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Restart has no code path of its own. RunServiceOperationAsync matches it in both the stop
    /// branch and the start branch, so it stops the service and then starts it.
    /// </summary>
    private enum ServiceOperation
    {
        Start,
        Stop,
        Restart
    }

    private readonly AgentConfigurationStore _store;
    private readonly TextBox _portal;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly TextBox _organization;
    private readonly NumericUpDown _monitoringInterval;
    private readonly NumericUpDown _inventoryInterval;
    private readonly Label _serviceState;
    private readonly Label _runtimeState;
    private readonly Label _lastCollection;
    private readonly Label _lastConnection;
    private readonly Label _lastAuthentication;
    private readonly Label _queue;
    private readonly Label _error;
    private readonly Label _manualState;
    private readonly Label _manualDetails;
    private readonly Label _superDoctorVersion;
    private readonly Label _storCliVersion;
    private readonly Button _start;
    private readonly Button _stop;
    private readonly Button _restart;
    private readonly Button _test;
    private readonly Button _save;
    private readonly Button _sendMonitoring;
    private readonly Button _sendInventory;
    private readonly DataGridView _readiness;
    private readonly Button _refreshReadiness;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Holds the identity returned by the last successful connection test. SaveAsync reuses it when
    /// the user saves without typing a password.
    /// </summary>
    private AgentIdentity? _testedIdentity;
    /// <summary>
    /// Guards against reentry, so a click during the check started by Shown cannot start a second,
    /// overlapping readiness check.
    /// </summary>
    private bool _readinessRunning;
    /// <summary>
    /// Set at the top of RefreshStatus and read at its end, where it decides whether the manual
    /// send buttons may be enabled.
    /// </summary>
    private bool _serviceRunning;
    /// <summary>
    /// True only while WithBusyUiAsync is running an action. The timer tick reads it to switch off
    /// buttons that RefreshStatus has just re-enabled.
    /// </summary>
    private bool _busy;

    public MainForm()
    {
        _store = new AgentConfigurationStore();
        _portal = new TextBox { Dock = DockStyle.Fill };
        _username = new TextBox { Dock = DockStyle.Fill };
        _password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _organization = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        // Both intervals are bounded by the agent constants. LoadConfiguration assigns the stored
        // values directly, and NumericUpDown.Value throws ArgumentOutOfRangeException for a value
        // outside Minimum to Maximum.
        _monitoringInterval = new NumericUpDown { Minimum = AgentConstants.MinimumMonitoringIntervalMinutes, Maximum = AgentConstants.MaximumMonitoringIntervalMinutes, Width = 120 };
        _inventoryInterval = new NumericUpDown { Minimum = AgentConstants.MinimumInventoryIntervalHours, Maximum = AgentConstants.MaximumInventoryIntervalHours, Width = 120 };
        _serviceState = new Label { AutoSize = true };
        _runtimeState = new Label { AutoSize = true };
        _lastCollection = new Label { AutoSize = true };
        _lastConnection = new Label { AutoSize = true };
        _lastAuthentication = new Label { AutoSize = true };
        _queue = new Label { AutoSize = true };
        _error = new Label { AutoSize = true, ForeColor = Color.DarkRed, MaximumSize = new Size(700, 0) };
        _manualState = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Text = "—" };
        _manualDetails = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(420, 0) };
        _superDoctorVersion = new Label { AutoSize = true, Text = "проверяется…" };
        _storCliVersion = new Label { AutoSize = true, Text = "проверяется…" };
        _start = new Button { Text = "Запустить", AutoSize = true };
        _stop = new Button { Text = "Остановить", AutoSize = true };
        _restart = new Button { Text = "Перезапустить", AutoSize = true };
        _test = new Button { Text = "Тест подключения", AutoSize = true };
        _save = new Button { Text = "Сохранить", AutoSize = true };
        _sendMonitoring = new Button { Text = "Отправить мониторинг", AutoSize = true };
        _sendInventory = new Button { Text = "Отправить инвентаризацию", AutoSize = true };
        _readiness = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            // Должно вмещаться 3 строки; длинная диагностика переносится внутри ячейки.
            Height = 170,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True, Font = DefaultFont, ForeColor = SystemColors.ControlText, SelectionBackColor = SystemColors.Highlight, SelectionForeColor = SystemColors.HighlightText },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True, Font = DefaultFont, ForeColor = SystemColors.ControlText }
        };
        _refreshReadiness = new Button { Text = "Повторить проверку", AutoSize = true };
        // Status is polled every 2000 ms. Because this is a WinForms timer, Tick runs on the UI
        // thread and can update labels directly.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };

        Text = AgentConstants.ProductName + " — Supermicro";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 580);
        ClientSize = new Size(1000, 650);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The icon is optional. If the file is missing, the form keeps the default icon.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "ObvoTro.ico");
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);

        // Row 0 holds the header, which spans both columns. Row 1 holds the left and right column
        // panels at 50% width each.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 2,
            AutoScroll = true
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Колонки имеют равную высоту: левая занимает проверку и службу, правая — всё остальное.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var header = BuildHeader();
        root.Controls.Add(header, 0, 0);
        root.SetColumnSpan(header, 2);

        // Groups in a column panel stack from top to bottom in the order they are added.
        var leftPanel = NewColumnPanel(new Padding(0, 0, 6, 0));
        leftPanel.Controls.Add(BuildReadinessGroup());
        leftPanel.Controls.Add(BuildServiceGroup());

        var rightPanel = NewColumnPanel(new Padding(6, 0, 0, 0));
        rightPanel.Controls.Add(BuildSettingsGroup());
        rightPanel.Controls.Add(BuildVersionsGroup());
        rightPanel.Controls.Add(BuildManualCollectionGroup());

        root.Controls.Add(leftPanel, 0, 1);
        root.Controls.Add(rightPanel, 1, 1);

        // These async lambdas become async void event handlers. Each body is wrapped in a catch,
        // either in WithBusyUiAsync or in RefreshReadinessAsync, so a failure appears as a message
        // or a table row.
        _start.Click += async (_, _) => await RunServiceOperationAsync(ServiceOperation.Start);
        _stop.Click += async (_, _) => await RunServiceOperationAsync(ServiceOperation.Stop);
        _restart.Click += async (_, _) => await RunServiceOperationAsync(ServiceOperation.Restart);
        _test.Click += async (_, _) => await TestConnectionAsync();
        _save.Click += async (_, _) => await SaveAsync();
        _sendMonitoring.Click += async (_, _) => await QueueManualCollectionAsync(ManualCollectionKind.Monitoring);
        _sendInventory.Click += async (_, _) => await QueueManualCollectionAsync(ManualCollectionKind.Inventory);
        _refreshReadiness.Click += async (_, _) => await RefreshReadinessAsync();
        // While an operation runs, the tick still updates the labels but puts the buttons back off,
        // so the busy guard holds until the operation ends.
        _timer.Tick += (_, _) =>
        {
            RefreshStatus();
            if (_busy) SetButtonsEnabled(false);
        };
        // Stopping the timer on close keeps Tick from touching controls after the form is gone.
        FormClosed += (_, _) => _timer.Stop();
        // The slow readiness check starts only after the window is visible. Until then, the
        // placeholder row added below is what the table shows.
        Shown += async (_, _) => await RefreshReadinessAsync();

        // Configuration is loaded before the first RefreshStatus. The timer starts last, once all
        // controls hold their initial values.
        LoadConfiguration();
        _readiness.Rows.Add("Проверка", "выполняется", "Опрос компонентов начнётся после открытия окна.");
        RefreshStatus();
        _timer.Start();
    }

    private Control BuildHeader()
    {
        var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 8) };
        var logoPath = Path.Combine(AppContext.BaseDirectory, "assets", "ObvoTro.App.png");
        if (File.Exists(logoPath))
        {
            // The file image is copied into a new Bitmap and the source is disposed right away.
            // Image.FromFile keeps its file locked for the life of the image, and the copy avoids
            // that.
            using var image = Image.FromFile(logoPath);
            panel.Controls.Add(new PictureBox
            {
                Image = new Bitmap(image),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(48, 48)
            });
        }
        panel.Controls.Add(new Label
        {
            Text = AgentConstants.ProductName + Environment.NewLine +
                   "Настройка автономного агента Supermicro",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            Padding = new Padding(8, 6, 0, 0)
        });

        var documents = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(24, 5, 0, 0)
        };
        // The two web links open through the shell in the default browser. The third link opens a
        // text file that sits next to the executable.
        documents.Controls.Add(CreateWebLink("obvotro.example", "http://obvotro.example"));
        documents.Controls.Add(CreateWebLink("Проверить обновления", "https://obvotro.example/download"));
        documents.Controls.Add(CreateFileLink("Лицензионное соглашение", "LicenseAgreement.ru-RU.txt"));
        panel.Controls.Add(documents);
        return panel;
    }

    /// <summary>
    /// Under Fill column sizing, the weights 32, 18 and 50 add up to 100. The details column
    /// therefore gets half the grid width and wraps longer text inside its cells.
    /// </summary>
    private Control BuildReadinessGroup()
    {
        _readiness.Columns.Add("component", "Компонент");
        _readiness.Columns.Add("status", "Состояние");
        _readiness.Columns.Add("details", "Подробности");
        _readiness.Columns[0].FillWeight = 32;
        _readiness.Columns[1].FillWeight = 18;
        _readiness.Columns[2].FillWeight = 50;

        var group = new GroupBox
        {
            Text = "Готовность платформы",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8)
        };
        // Stacks the grid above its retry button in a single-column table.
        var inner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        inner.Controls.Add(_readiness);
        inner.Controls.Add(_refreshReadiness);
        group.Controls.Add(inner);
        return group;
    }

    /// <summary>
    /// Every status label here is filled by RefreshStatus. The last authentication label is the
    /// exception: LoadConfiguration and SaveAsync set it.
    /// </summary>
    private Control BuildServiceGroup()
    {
        var group = NewGroup("Служба");
        var layout = NewTable();
        AddRow(layout, "Состояние Windows-службы:", _serviceState);
        AddRow(layout, "Состояние агента:", _runtimeState);
        AddRow(layout, "Последний сбор:", _lastCollection);
        AddRow(layout, "Последняя отправка:", _lastConnection);
        AddRow(layout, "Последняя авторизация:", _lastAuthentication);
        AddRow(layout, "Очередь:", _queue);
        AddRow(layout, "Последняя ошибка:", _error);
        var serviceButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        serviceButtons.Controls.AddRange(new Control[] { _start, _stop, _restart });
        AddRow(layout, "Управление:", serviceButtons);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// The organization box is read-only. Only a login result or a saved configuration fills it.
    /// </summary>
    private Control BuildSettingsGroup()
    {
        var group = NewGroup("Подключение и интервалы");
        var layout = NewTable();
        AddRow(layout, "Адрес портала:", _portal);
        AddRow(layout, "Логин:", _username);
        AddRow(layout, "Пароль:", _password);
        AddRow(layout, "Авторизованная организация:", _organization);
        AddRow(layout, "Мониторинг, минут:", _monitoringInterval);
        AddRow(layout, "Инвентаризация, часов:", _inventoryInterval);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            WrapContents = false
        };
        actions.Controls.AddRange(new Control[] { _test, _save });
        AddRow(layout, string.Empty, actions);
        AddRow(layout, string.Empty, new Label
        {
            Text = "Пароль не хранится. Вход выполняется как у обычного пользователя; организация определяется порталом автоматически.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            MaximumSize = new Size(700, 0)
        });
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// The service and smartctl versions come from the file version resources of executables beside
    /// the GUI. The GUI uses its own product version. The two tool labels keep their placeholder
    /// until RefreshReadinessAsync fills them.
    /// </summary>
    private Control BuildVersionsGroup()
    {
        Control group = NewGroup("Установленные компоненты");
        var layout = NewTable();
        AddRow(layout, "Служба:", VersionLabel(Path.Combine(AppContext.BaseDirectory, "ObvoTro.AutonomicMonitoring.Service.exe")));
        AddRow(layout, "GUI:", new Label { AutoSize = true, Text = Application.ProductVersion });
        AddRow(layout, "SuperDoctor:", _superDoctorVersion);
        AddRow(layout, "StorCLI:", _storCliVersion);
        AddRow(layout, "smartctl:", VersionLabel(Path.Combine(AppContext.BaseDirectory, "smartctl", "smartctl.exe")));
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// The state labels in this group are driven by RefreshStatus, which gives queue state priority
    /// over the service's manual state.
    /// </summary>
    private Control BuildManualCollectionGroup()
    {
        var group = NewGroup("Ручная отправка");
        var layout = NewTable();
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            WrapContents = false
        };
        buttons.Controls.AddRange(new Control[] { _sendMonitoring, _sendInventory });
        AddRow(layout, "Команды:", buttons);
        AddRow(layout, "Состояние:", _manualState);
        AddRow(layout, string.Empty, _manualDetails);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// Replaces the grid with one placeholder row, runs the checks off the UI thread, then rebuilds
    /// the grid from the results. Re-entry is refused while a run is already in progress.
    /// </summary>
    private async Task RefreshReadinessAsync()
    {
        if (_readinessRunning) return;
        _readinessRunning = true;
        _refreshReadiness.Enabled = false;
        _readiness.Rows.Clear();
        _readiness.Rows.Add("Проверка", "выполняется", "SuperDoctor и StorCLI опрашиваются в фоновом режиме.");
        try
        {
            // All three probes run in a single Task.Run on a pool thread, so a slow tool cannot
            // freeze the window. The returned tuple is applied to controls after the await, back
            // on the UI thread.
            var result = await Task.Run(() => (Items: SupermicroReadiness.Check(),
                SuperDoctorVersion: SupermicroReadiness.GetSuperDoctorVersion(),
                StorCliVersion: SupermicroReadiness.GetStorCliVersion()));
            _superDoctorVersion.Text = result.SuperDoctorVersion;
            _storCliVersion.Text = result.StorCliVersion;
            _readiness.Rows.Clear();
            foreach (var item in result.Items)
            {
                var index = _readiness.Rows.Add(item.Name, item.Status, item.Details);
                _readiness.Rows[index].Cells[0].ToolTipText = item.Name;
                _readiness.Rows[index].Cells[2].ToolTipText = item.Details;
                // A blocking item gets a pink row and an item whose status is exactly the ready
                // string gets a green row. Every other item keeps the default background.
                if (item.Blocking)
                {
                    _readiness.Rows[index].DefaultCellStyle.BackColor = Color.MistyRose;
                }
                else if (item.Status == "готово")
                {
                    _readiness.Rows[index].DefaultCellStyle.BackColor = Color.Honeydew;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure during the check replaces the whole table with one error row. The
            // version labels keep whatever text they had.
            _readiness.Rows.Clear();
            var index = _readiness.Rows.Add("Проверка", "ошибка", ex.Message);
            _readiness.Rows[index].DefaultCellStyle.BackColor = Color.MistyRose;
        }
        finally
        {
            // Runs on both success and failure, so a later click can always start a new check.
            _readinessRunning = false;
            _refreshReadiness.Enabled = true;
        }
    }

    /// <summary>
    /// Fills the form from the stored configuration. The password box is never filled. A missing
    /// last-authentication time shows as a dash, and otherwise the time is shown in local time
    /// using the general "G" format.
    /// </summary>
    private void LoadConfiguration()
    {
        var configuration = _store.Load();
        _portal.Text = configuration.PortalUrl;
        _username.Text = configuration.Username;
        _organization.Text = configuration.OrganizationName ?? string.Empty;
        _monitoringInterval.Value = configuration.MonitoringIntervalMinutes;
        _inventoryInterval.Value = configuration.InventoryIntervalHours;
        _lastAuthentication.Text = configuration.LastAuthenticatedAt?.ToLocalTime().ToString("G") ?? "—";
    }

    /// <summary>
    /// Logs in with the typed credentials only to verify them and to learn the identity. Nothing is
    /// written to the store here; SaveAsync does the persisting.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        await WithBusyUiAsync(async () =>
        {
            if (!TryReadInput(requirePassword: true, out var portal, out var username, out var password)) return;
            // The client lives only for this lambda and is disposed when the lambda finishes,
            // whether the login succeeds or throws.
            using var api = new PortalApiClient(portal);
            var result = await api.LoginAsync(username, password, CancellationToken.None);
            _testedIdentity = result.Identity;
            _organization.Text = result.Identity.OrganizationName ?? string.Empty;
            MessageBox.Show("Подключение успешно. Организация: " + result.Identity.OrganizationName,
                AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// Saves on one of two paths. With a password, it logs in afresh, stores the new tokens and
    /// stamps the current UTC time. Without one, it keeps the existing tokens and the old
    /// authentication time, but only when the portal and username are unchanged and tokens already
    /// exist.
    /// </summary>
    private async Task SaveAsync()
    {
        await WithBusyUiAsync(async () =>
        {
            if (!TryReadInput(requirePassword: false, out var portal, out var username, out var password)) return;
            var existing = _store.Load();
            // Both comparisons ignore case. For example, a stored username "User" and a typed
            // "user" count as the same target.
            var sameTarget = string.Equals(existing.PortalUrl, portal, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.Username, username, StringComparison.OrdinalIgnoreCase);
            AgentIdentity identity;
            DateTimeOffset authenticatedAt;
            if (!string.IsNullOrWhiteSpace(password))
            {
                using var api = new PortalApiClient(portal);
                var result = await api.LoginAsync(username, password, CancellationToken.None);
                identity = result.Identity;
                _store.SaveTokens(result.Tokens);
                authenticatedAt = DateTimeOffset.UtcNow;
            }
            else
            {
                if (!sameTarget || _store.LoadTokens() is null)
                {
                    // The thrown message reaches the user through the error box in
                    // WithBusyUiAsync, and nothing is saved.
                    throw new InvalidOperationException("Для нового адреса или логина необходимо указать пароль.");
                }
                // Without a tested identity, the code rebuilds one from the saved display name and
                // organization, using id 0 and the typed username.
                identity = _testedIdentity ?? new AgentIdentity(0, username, existing.DisplayName, existing.OrganizationName);
                authenticatedAt = existing.LastAuthenticatedAt ?? DateTimeOffset.UtcNow;
            }
            // The device id is kept once assigned. The first save generates "autonomic-" followed
            // by 32 hex digits, from the Guid "N" format.
            var updated = new AgentConfiguration(
                portal,
                username,
                identity.DisplayName,
                identity.OrganizationName,
                string.IsNullOrWhiteSpace(existing.DeviceId) ? $"autonomic-{Guid.NewGuid():N}" : existing.DeviceId,
                (int)_monitoringInterval.Value,
                (int)_inventoryInterval.Value,
                authenticatedAt);
            _store.Save(updated);
            _organization.Text = identity.OrganizationName ?? string.Empty;
            _lastAuthentication.Text = authenticatedAt.ToLocalTime().ToString("G");
            // The password is cleared after a save, so the next save without typing one takes the
            // token-reuse path.
            _password.Clear();
            MessageBox.Show("Настройки сохранены. Служба применит их не позднее чем через 15 секунд.",
                AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// Checks three preconditions in order before queuing a request: saved settings with tokens, a
    /// running service, and an empty outbox. Each failed check throws a message that
    /// WithBusyUiAsync displays.
    /// </summary>
    private async Task QueueManualCollectionAsync(ManualCollectionKind kind)
    {
        await WithBusyUiAsync(() =>
        {
            if (!_store.Load().IsConfigured || _store.LoadTokens() is null)
            {
                throw new InvalidOperationException("Сначала сохраните настройки и выполните авторизацию.");
            }
            using var service = new ServiceController(AgentConstants.ServiceName);
            if (service.Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Служба не запущена.");
            }
            // Any .json file in the outbox or one of its subfolders counts as a pending queue and
            // blocks the request.
            if (Directory.Exists(AgentConstants.OutboxDirectory)
                && Directory.EnumerateFiles(AgentConstants.OutboxDirectory, "*.json", SearchOption.AllDirectories).Any())
            {
                throw new InvalidOperationException("Ручная отправка будет доступна, когда очередь опустеет.");
            }
            ManualCollectionRequestStore.Enqueue(kind);
            _manualState.Text = kind == ManualCollectionKind.Inventory
                ? "Запрос инвентаризации передан службе."
                : "Запрос мониторинга передан службе.";
            // The body does no awaiting, so it returns a completed task to fit the Func<Task>
            // shape that WithBusyUiAsync expects.
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Reads and validates the form fields. On failure it shows its own warning and returns false,
    /// and callers then return silently.
    /// </summary>
    private bool TryReadInput(bool requirePassword, out string portal, out string username, out string password)
    {
        portal = string.Empty;
        // The username is trimmed but the password is passed through exactly as typed.
        username = _username.Text.Trim();
        password = _password.Text;
        // The portal text is normalized by PortalAddress.TryNormalize, and the normalized form is
        // what callers receive and store.
        if (!PortalAddress.TryNormalize(_portal.Text, out portal))
        {
            MessageBox.Show("Укажите корректный HTTPS-адрес в домене obvotro.example.", AgentConstants.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A username is always required. A password is required only when requirePassword is set;
        // SaveAsync passes false so that a blank password can take its token-reuse branch.
        if (string.IsNullOrWhiteSpace(username) || (requirePassword && string.IsNullOrWhiteSpace(password)))
        {
            MessageBox.Show("Укажите логин и пароль.", AgentConstants.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stop and Restart first stop the service unless it is already stopped or stopping. Start and
    /// Restart then start it if it is stopped. Whenever a stop or start is issued, the method waits
    /// for the matching final state.
    /// </summary>
    private async Task RunServiceOperationAsync(ServiceOperation operation)
    {
        await WithBusyUiAsync(async () =>
        {
            using var service = new ServiceController(AgentConstants.ServiceName);
            // Refresh makes sure the status checks below see the current state and not a cached
            // value.
            service.Refresh();
            if (operation is ServiceOperation.Stop or ServiceOperation.Restart)
            {
                if (service.Status is not ServiceControllerStatus.Stopped and not ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                    await WaitForStatusAsync(service, ServiceControllerStatus.Stopped);
                }
            }
            if (operation is ServiceOperation.Start or ServiceOperation.Restart)
            {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                // This wait also runs when Start was not called, so a service that is already
                // starting is simply waited on until it reaches Running.
                await WaitForStatusAsync(service, ServiceControllerStatus.Running);
            }
        });
    }

    /// <summary>
    /// Disables every button, runs the action, and reports any exception in an error box.
    /// Afterwards it re-enables all buttons and lets RefreshStatus switch off the ones that do not
    /// fit the service state.
    /// </summary>
    private async Task WithBusyUiAsync(Func<Task> action)
    {
        SetButtonsEnabled(false);
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Login failures, precondition messages and service wait timeouts all end here, as a
            // single error box.
            MessageBox.Show(ex.Message, AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Любой промежуточный refresh не должен оставлять кнопки необратимо выключенными.
            _busy = false;
            // For example, after a Stop this turns Stop back on, and RefreshStatus then turns it
            // off again because the service is Stopped. Save, Test and Retry are not touched by
            // RefreshStatus, so they stay enabled.
            SetButtonsEnabled(true);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Switches all eight action buttons together.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        _save.Enabled = _test.Enabled = _start.Enabled = _stop.Enabled = _restart.Enabled =
            _refreshReadiness.Enabled = _sendMonitoring.Enabled = _sendInventory.Enabled = enabled;
    }

    /// <summary>
    /// Updates the service labels and buttons, then the queue labels, then the labels read from the
    /// runtime status file. The send buttons are decided again at each stage.
    /// </summary>
    private void RefreshStatus()
    {
        try
        {
            using var service = new ServiceController(AgentConstants.ServiceName);
            _serviceState.Text = ServiceStatusText(service.Status);
            _serviceRunning = service.Status == ServiceControllerStatus.Running;
            // Start is enabled only when the service is Stopped. Stop is enabled when it is
            // Running or Paused. Restart is enabled when it is Stopped or Running. The send
            // buttons are enabled only when it is Running.
            _start.Enabled = service.Status == ServiceControllerStatus.Stopped;
            _stop.Enabled = service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused;
            _restart.Enabled = service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Running;
            _sendMonitoring.Enabled = _sendInventory.Enabled = service.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            // Reached when the service controller cannot read the service, for example when the
            // service is not installed. All service and send buttons are then switched off.
            _serviceRunning = false;
            _serviceState.Text = "не установлена или недоступна";
            _start.Enabled = _stop.Enabled = _restart.Enabled = _sendMonitoring.Enabled = _sendInventory.Enabled = false;
        }
        var outbox = ReadOutboxSnapshot();
        var outboxCount = outbox.Count;
        // For example, 3 queued files totalling 2048 bytes read "3 пак.; 2.0 КБ". The decimal
        // separator follows the current culture.
        _queue.Text = $"{outboxCount} пак.; {FormatBytes(outbox.Bytes)}";
        // A non-empty queue disables manual sends here as well. This covers the case where the
        // status file is absent and the method returns before the final send-button check below.
        if (outboxCount > 0)
        {
            _manualState.Text = $"В очереди — {outboxCount} пак.";
            _manualDetails.Text = "Попытки отправки выполняются автоматически.\nРучная отправка будет доступна, когда очередь опустеет.";
            _sendMonitoring.Enabled = _sendInventory.Enabled = false;
        }
        try
        {
            // If the status file is missing, the method returns early and the runtime labels keep
            // their previous text.
            if (!File.Exists(AgentConstants.RuntimeStatusFilePath)) return;
            using var document = JsonDocument.Parse(File.ReadAllBytes(AgentConstants.RuntimeStatusFilePath));
            var root = document.RootElement;
            _runtimeState.Text = JsonText(root, "state") ?? "—";
            _lastCollection.Text = Date(root, "lastCollectionAt")?.ToLocalTime().ToString("G") ?? "—";
            _lastConnection.Text = Date(root, "lastSuccessfulConnectionAt")?.ToLocalTime().ToString("G") ?? "—";
            _error.Text = JsonText(root, "lastError") ?? "—";
            var manualState = JsonText(root, "manualState");
            // A non-empty queue overrides whatever manual state the service last reported.
            if (outboxCount > 0)
            {
                _manualState.Text = $"В очереди — {outboxCount} пак.";
                _manualDetails.Text = "Попытки отправки выполняются автоматически.\nРучная отправка будет доступна, когда очередь опустеет.";
            }
            else
            {
                _manualState.Text = manualState is null ? "—" : ManualStateText(manualState);
                _manualDetails.Text = manualState switch
                {
                    "collecting" => "Сбор данных выполняется службой.",
                    "sent" => "Данные отправлены на портал.",
                    "failed" => "Не удалось выполнить ручную отправку. Подробности указаны в последней ошибке.",
                    _ => string.Empty
                };
            }
            var collecting = manualState == "collecting";
            // For example, a running service with an empty queue and the state "sent" enables both
            // send buttons, while the state "collecting" disables them.
            _sendMonitoring.Enabled = _sendInventory.Enabled = _serviceRunning && outboxCount == 0 && !collecting;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Polls every 300 ms for up to 30 seconds, which is about 100 checks. The exception is fully
    /// qualified so that it means the System type and not the one in System.ServiceProcess.
    /// </summary>
    private static async Task WaitForStatusAsync(ServiceController service, ServiceControllerStatus expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            service.Refresh();
            if (service.Status == expected) return;
            await Task.Delay(300);
        }
        throw new System.TimeoutException("Служба не перешла в ожидаемое состояние за 30 секунд.");
    }

    /// <summary>
    /// GrowAndShrink lets each group fit its contents exactly.
    /// </summary>
    private static GroupBox NewGroup(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(8)
    };
    /// <summary>
    /// Uses a single full-width column. The caller's 6 px padding on the inner side forms the
    /// gutter between the two columns.
    /// </summary>
    private static TableLayoutPanel NewColumnPanel(Padding padding)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = padding };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return panel;
    }

    /// <summary>
    /// The caption column sizes to its widest label, and the value column takes the remaining
    /// width.
    /// </summary>
    private static TableLayoutPanel NewTable()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }

    /// <summary>
    /// The post-increment yields the index of the new row. For example, the first call uses row 0
    /// and leaves RowCount at 1, and a matching AutoSize row style is added for each row.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, string caption, Control value)
    {
        var row = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 4, 8, 4) }, 0, row);
        value.Margin = new Padding(2);
        layout.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// Shows the default "not installed" text when the file is absent.
    /// </summary>
    private static Label VersionLabel(string path, string fallback = "не установлен") => new()
    {
        AutoSize = true,
        Text = FileVersion(path, fallback)
    };

    /// <summary>
    /// UseShellExecute must be true on .NET Core and later, where it defaults to false, for a URL
    /// to open in the default browser.
    /// </summary>
    private static LinkLabel CreateWebLink(string text, string address)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        return link;
    }

    /// <summary>
    /// The file path is resolved against the application directory at click time. A missing file
    /// produces a clear not-found message instead of a shell error.
    /// </summary>
    private static LinkLabel CreateFileLink(string text, string fileName)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, fileName);
                if (!File.Exists(path)) throw new FileNotFoundException("Файл лицензионного соглашения не найден.", path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, AgentConstants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        return link;
    }

    /// <summary>
    /// Returns the fallback for an empty path or a missing file. A file without a version resource
    /// returns the "version not specified" text instead.
    /// </summary>
    private static string FileVersion(string path, string fallback) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? fallback
            : FileVersionInfo.GetVersionInfo(path).FileVersion ?? "версия не указана";

    /// <summary>
    /// A property that is missing or not a string, such as a number or a JSON null, is treated as
    /// absent and returns null.
    /// </summary>
    private static string? JsonText(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A missing, null or unparsable date yields null, so the label shows "—".
    /// </summary>
    private static DateTimeOffset? Date(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out var date) ? date : null;

    /// <summary>
    /// Counts the .json files under the outbox and all its subfolders and sums their sizes. A
    /// missing or unreadable directory reports an empty queue.
    /// </summary>
    private static (int Count, long Bytes) ReadOutboxSnapshot()
    {
        try
        {
            if (!Directory.Exists(AgentConstants.OutboxDirectory)) return (0, 0);
            var count = 0;
            long bytes = 0;
            // Служба может отправить или доработать файл между выборкой пути и чтением.
            // Такое исчезновение нормально, а сам счётчик при этом должен сохраняться.
            foreach (var path in Directory.EnumerateFiles(AgentConstants.OutboxDirectory, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    // A file that disappears before its size is read is skipped, so it is neither
                    // counted nor sized.
                    bytes = checked(bytes + new FileInfo(path).Length);
                    count++;
                }
                catch (FileNotFoundException)
                {
                }
            }
            return (count, bytes);
        }
        catch (DirectoryNotFoundException) { return (0, 0); }
        catch (IOException) { return (0, 0); }
        catch (UnauthorizedAccessException) { return (0, 0); }
    }

    /// <summary>
    /// Values below 1024 are shown in bytes, and values below 1 MiB in kilobytes with one decimal.
    /// For example, 1536 gives "1.5 КБ", and anything larger is shown in megabytes.
    /// </summary>
    private static string FormatBytes(long value) => value < 1024
        ? $"{value} Б"
        : value < 1024L * 1024L
            ? $"{value / 1024.0:F1} КБ"
            : $"{value / 1024.0 / 1024.0:F1} МБ";

    /// <summary>
    /// States not listed, such as PausePending or ContinuePending, are shown by their enum name.
    /// </summary>
    private static string ServiceStatusText(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.StartPending => "запускается",
        ServiceControllerStatus.Running => "работает",
        ServiceControllerStatus.StopPending => "останавливается",
        ServiceControllerStatus.Stopped => "остановлена",
        ServiceControllerStatus.Paused => "приостановлена",
        _ => status.ToString()
    };

    /// <summary>
    /// Unknown state strings from the service are shown exactly as received.
    /// </summary>
    private static string ManualStateText(string state) => state switch
    {
        "collecting" => "сбор данных",
        "queued" => "в очереди",
        "sent" => "отправлено",
        "failed" => "ошибка",
        _ => state
    };
}
