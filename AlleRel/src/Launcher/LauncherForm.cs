/*
 * Runs a Windows Forms window that starts and stops a local backend process, lists its URLs,
 * manages Windows autostart and LAN firewall access, and drives a separate updater executable to
 * watch for, check, download and apply updates. A `busy` flag lets only one long operation run at
 * a time. `RefreshState`, called by a one-second timer and after every operation, turns that flag,
 * the backend state, the startup registration and the update status file into button states and
 * label text. Settings come from host-settings.json in the constructor and are written back before
 * start, stop, autostart changes and stop-and-exit. The window's close button only hides the form
 * to the tray. A real close runs in two passes coordinated by `closing` and `closeReady`, so the
 * backend can be stopped asynchronously before the form goes away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlleRel.Updates;

namespace AlleRel.Launcher
{
    sealed class LauncherForm: Form
    {
        readonly String root;
        readonly BackendProcess backend;
        readonly HostSettings settings;
        readonly IStartupRegistration startupRegistration;
        readonly Action<String> notifyStartupError;
        readonly NumericUpDown port;
        readonly CheckBox lan;
        readonly Button start, stop, open, copy, check, install, network;
        readonly TextBox hostName;
        readonly Button saveName;
        readonly Button startup, exit;
        readonly Label startupInfo;
        readonly NotifyIcon tray;
        readonly ContextMenuStrip trayMenu;
        readonly Label state, version, update, status;
        readonly TextBox urls;
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Handle of the background updater started in `--watch` mode; null when none was started
        /// or after `StopWatcher`; an exited process is replaced on the next `StartWatcher`.
        /// </summary>
        Process watcher;
        /// <summary>
        /// `busy` blocks overlapping operations and disables their buttons; `closing`/`closeReady`
        /// drive the two-pass close; `applying` marks that the apply worker has been launched;
        /// `exitRequested`/`stopOnExit` come from `RequestExit`; `trayHint` limits the balloon to
        /// once; `shown` makes `InitializeSession` run once.
        /// </summary>
        Boolean busy, closing, closeReady, applying, checking, exitRequested, stopOnExit, trayHint, shown;
        StartupState startupState = new StartupState();
        /// <summary>
        /// Window message id from `LauncherProgram.ShowMessage`; `WndProc` restores the window when
        /// a message with this id arrives, and the value 0 disables that check.
        /// </summary>
        readonly uint showMessage;
        /// <summary>
        /// Set from `startInTray` and cleared by the first `SetVisibleCore(true)`, so only the very
        /// first show is suppressed.
        /// </summary>
        Boolean hideFirstShow;
        /// <summary>
        /// Outcome of registering the tray GUI at logon; `RefreshState` shows it only while
        /// autostart is automatic, and an error text takes precedence over the ready flag.
        /// </summary>
        Boolean trayStartupReady;
        String trayStartupError;
        /// <summary>
        /// Last text returned by `EnsureLanAccess`, or its error description; appended to the
        /// startup info on every refresh once set.
        /// </summary>
        String networkInfo;

        internal LauncherForm(String root): this(root, false)
        {
        }

        internal LauncherForm(String root, Boolean startInTray)
            : this(root, new WindowsStartupRegistration(root), null, startInTray)
        {
        }

        /// <summary>
        /// Settings are loaded before any control is built, because the port, LAN and host-name
        /// controls are initialised from them further down.
        /// </summary>
        internal LauncherForm(String root, IStartupRegistration registration, Action<String> notifyError,
            Boolean startInTray = false)
        {
            hideFirstShow = startInTray;
            this.root = root;
            backend = new BackendProcess(root);
            settings = LocalFiles.Read<HostSettings>(LocalFiles.In(root, "host-settings.json"));
            startupRegistration = registration;
            // When no error callback is supplied, autostart failures appear in a message box owned
            // by this form.
            notifyStartupError = notifyError ?? (message => MessageBox.Show(this, message,
                "Не удалось настроить автозапуск", MessageBoxButtons.OK, MessageBoxIcon.Error));
            showMessage = LauncherProgram.ShowMessage(root);
            port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = 8085, Width = 100 };
            lan = new CheckBox { Text = "Доступ из локальной сети", Checked = true, AutoSize = true,
                Margin = new Padding(15, 6, 0, 0) };
            start = Button("Запустить сервер", 180); stop = Button("Остановить сервер", 180);
            open = Button("Открыть веб-интерфейс", 235); copy = Button("Копировать URL", 180);
            check = Button("Проверить обновления", 220); install = Button("Обновить", 160);
            network = Button("Настроить LAN-доступ", 230);
            hostName = new TextBox { Width = 300, MaxLength = 80 };
            saveName = Button("Сохранить имя", 160);
            startup = Button("Включить автозапуск", 250); exit = Button("Выход", 160);
            startupInfo = new Label { AutoSize = true, MaximumSize = new Size(730, 0) };
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "AlleRel", Visible = true };
            trayMenu = new ContextMenuStrip();
            state = new Label { AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), Margin = new Padding(0, 6, 0, 4) };
            urls = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, MinimumSize = new Size(0, 65),
                ScrollBars = ScrollBars.Vertical };
            version = new Label { AutoSize = true, MaximumSize = new Size(730, 0) };
            update = new Label { AutoSize = true, MaximumSize = new Size(730, 0), Margin = new Padding(0, 6, 0, 8) };
            status = new Label { AutoSize = true, MaximumSize = new Size(730, 0), Margin = new Padding(0, 8, 0, 0) };
            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            hostName.Text = settings.DisplayName();
            // The stored port is applied only inside 1024–65535, because assigning a
            // `NumericUpDown` value outside its Minimum/Maximum throws; a stored 0, for example,
            // keeps the default 8085.
            if (settings.Port >= 1024 && settings.Port <= 65535) port.Value = settings.Port;
            lan.Checked = settings.Lan;
            Text = "AlleRel • запуск и обновления • " + ReleaseInfo.Version;
            Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(840, 760);
            MinimumSize = new Size(800, 720); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 248, 252);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16),
                ColumnCount = 1, RowCount = 13 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Of the 13 rows, only row 6, the URL box, is percent-sized, so it takes all the extra
            // height and the other rows size to their content.
            for (var row = 0; row < 13; row++)
                panel.RowStyles.Add(new RowStyle(row == 6 ? SizeType.Percent : SizeType.AutoSize, row == 6 ? 100 : 0));
            panel.Controls.Add(new Label { Text = "AlleRel", AutoSize = true, Font = new Font("Segoe UI", 22,
                FontStyle.Bold) }, 0, 0);
            panel.Controls.Add(new Label { Text = "Обслуживание принтеров, журнал и debug — в веб-интерфейсе.",
                AutoSize = true, Margin = new Padding(0, 0, 0, 8) }, 0, 1);
            panel.Controls.Add(Row(new Label { Text = "Имя хоста", AutoSize = true, Padding = new Padding(0, 4, 4, 0) },
                hostName, saveName), 0, 2);
            panel.Controls.Add(Row(new Label { Text = "Порт", AutoSize = true, Padding = new Padding(0, 4, 4, 0) },
                port, lan), 0, 3);
            panel.Controls.Add(Row(start, stop, open), 0, 4);
            panel.Controls.Add(state, 0, 5); panel.Controls.Add(urls, 0, 6);
            panel.Controls.Add(Row(copy, startup, network), 0, 7); panel.Controls.Add(status, 0, 8);
            panel.Controls.Add(startupInfo, 0, 9);
            panel.Controls.Add(version, 0, 10); panel.Controls.Add(update, 0, 11);
            panel.Controls.Add(Row(check, install, exit), 0, 12);
            Controls.Add(panel);
            start.Click += async delegate
            {
                // Persisting `StartServer = true` (written by `SaveSettings` inside
                // `StartBackend`) makes `InitializeSession` start the server again in the next
                // session.
                settings.StartServer = true;
                await StartBackend();
            };
            stop.Click += async delegate
            {
                // The stop preference is saved first; if the write fails, the server is left
                // running.
                settings.StartServer = false;
                try { SaveSettings(includeName: false); } catch (Exception error) { ShowError(error.Message); return; }
                await Work("server.stop", backend.Stop);
                // Restarts the updater watcher after stopping; `StartWatcher` does nothing if one
                // is still running or the Windows service is active.
                StartWatcher();
            };
            open.Click += delegate
            {
                // Opens the loopback URL on the port the backend actually runs on, using the
                // shell's default handler for http URLs.
                try { Process.Start(new ProcessStartInfo("http://127.0.0.1:" + backend.Port + "/") { UseShellExecute = true });
                    Audit("ui.server.open", null);
                }
                catch (Exception error) { ShowError(error.Message); }
            };
            copy.Click += delegate
            {
                // `Addresses` always starts with loopback, so `Last()` is the last LAN IPv4 URL
                // when LAN is on, and the loopback URL otherwise.
                var url = Addresses().Last();
                if (ClipboardCopy.TryCopy(url, out _)) status.Text = "URL скопирован";
                else { urls.Focus(); urls.SelectAll(); status.Text = "URL выделены для ручного Ctrl+C."; }
                Audit("ui.server-url.copy", null);
            };
            check.Click += async delegate { await RunCheck(); };
            install.Click += async delegate { await Install(); };
            startup.Click += async delegate { await ConfigureStartup(); };
            network.Click += async delegate { await ConfigureNetwork(true); };
            saveName.Click += delegate
            {
                // The name text is reloaded from settings so the box shows the normalised name
                // that was actually saved.
                try { SaveSettings(); hostName.Text = settings.DisplayName();
                    status.Text = "Имя сохранено. Веб-интерфейс подхватит его в течение 15 секунд.";
                    Audit("host.name.save", new { name = settings.HostName });
                } catch (Exception error) { ShowError(error.Message); }
            };
            // Closes without forcing a stop; the closing handler still stops the backend if the
            // launcher owns the process or no service is installed.
            exit.Click += delegate { RequestExit(false); };
            trayMenu.Items.Add("Показать окно", null, delegate { RestoreWindow(); });
            // Opening is only forwarded while the backend runs, matching the `open` button's
            // enabled state.
            trayMenu.Items.Add("Открыть веб-интерфейс", null, delegate { if (backend.Running) open.PerformClick(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Закрыть GUI", null, delegate { RequestExit(false); });
            trayMenu.Items.Add("Остановить сервер и выйти", null, delegate { RequestExit(true); });
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += delegate { RestoreWindow(); };
            timer.Tick += delegate { RefreshState(); };
            Shown += async delegate { await InitializeSession(); };
            // Close handling in order: second pass, OS shutdown, hide on the close button, refuse
            // while busy, then stop the backend asynchronously and close again.
            FormClosing += async (sender, e) =>
            {
                // Once a close is in progress, further close attempts are cancelled until
                // `closeReady` is set; the final `Close()` below then gets through.
                if (closing) { e.Cancel = !closeReady; return; }
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
                {
                    // On Windows shutdown or Task Manager close there is no time for async work,
                    // so only local resources are released and the backend is not explicitly
                    // stopped.
                    timer.Stop(); StopWatcher(); backend.Dispose();
                    Audit("application.session-end", null);
                    return;
                }
                // A plain click on the window's close button, with no exit request and no update
                // in progress, hides the form instead of closing it.
                if (e.CloseReason == CloseReason.UserClosing && !exitRequested && !applying)
                {
                    e.Cancel = true; HideToTray(); return;
                }
                if (busy && !applying && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true; status.Text = "Дождитесь завершения текущей операции.";
                    // `exitRequested` is reset so a later click on the close button hides the
                    // window instead of retrying the exit.
                    exitRequested = false;
                    return;
                }
                // This close is always cancelled; the form closes only when it is called again
                // after the awaited stop below.
                e.Cancel = true; closing = true; timer.Stop(); StopWatcher();
                Exception failure = null;
                try
                {
                    // Stopped when the user asked to stop, when this launcher started the process,
                    // or when no installed service will keep it running; skipped while applying,
                    // because `Install` has already stopped it.
                    if (!applying && (stopOnExit || backend.OwnsProcess ||
                        !HostStartup.Read(root).Installed))
                        await Task.Run(backend.Stop);
                }
                catch (Exception error) { failure = error; }
                if (failure != null)
                {
                    // If stopping fails, every close flag and the background activity are put back
                    // so the launcher keeps working visibly.
                    closing = false; exitRequested = false; timer.Start(); StartWatcher(); RestoreWindow(); ShowError(failure.Message);
                    return;
                }
                Audit("application.close", null);
                // With `closeReady` set, this `Close()` re-enters the handler, takes the first
                // branch and is not cancelled.
                backend.Dispose(); closeReady = true; Close();
            };
            Audit("application.start", new { launcher = ReleaseInfo.Version });
            RefreshState();
        }

        /// <summary>
        /// The tray icon is hidden before disposal so it does not stay in the notification area
        /// after exit.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); timer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void SetVisibleCore(Boolean value)
        {
            if (value && hideFirstShow)
            {
                // GUI в трее выключается до первого отображения, но только
                // после полностью созданного окна: не меняем состояние
                // несуществующего handle и не нарушаем последовательность
                // событий формы.
                hideFirstShow = false;
                if (!IsHandleCreated) CreateHandle();
                // A form hidden from the start never raises `Shown`, so session start-up is posted
                // to the message loop instead; `BeginInvoke` needs the handle created just above.
                BeginInvoke((Action)(async () => await InitializeSession()));
                base.SetVisibleCore(false);
                return;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Runs once, from `Shown` or from the hidden first show. Starting the backend also
        /// configures the network; otherwise only the firewall check runs. Tray-at-logon
        /// registration is then confirmed on a worker thread when autostart is automatic.
        /// </summary>
        async Task InitializeSession()
        {
            if (shown) return;
            shown = true;
            StartWatcher(); timer.Start();
            if (settings.StartServer && !backend.Running) await StartBackend();
            else await ConfigureNetwork(false);
            if (!IsDisposed && startupState.Automatic)
            {
                // `busy` is set so that buttons stay disabled while the registration runs and a
                // concurrent operation can't start.
                busy = true; RefreshState();
                try { await Task.Run(() => startupRegistration.EnsureTrayAtLogon(true));
                    trayStartupReady = true; trayStartupError = null;
                    Audit("startup.tray.ready", null);
                }
                catch (Exception error)
                {
                    trayStartupError = HostStartup.DescribeError(error);
                    LocalFiles.Audit(root, "launcher", "startup.tray", "error",
                        new { error = error.ToString() });
                }
                finally { busy = false; if (!IsDisposed) RefreshState(); }
            }
        }

        static Button Button(String text, Int32 width)
        {
            return new Button { Text = text, Width = width, Height = 34, Margin = new Padding(0, 0, 8, 2) };
        }
        /// <summary>
        /// Wraps controls in one auto-sized flow row, so each table row of the form holds a group
        /// of buttons or fields.
        /// </summary>
        static FlowLayoutPanel Row(params Control[] controls)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
            panel.Controls.AddRange(controls);
            return panel;
        }

        void Audit(String action, object details)
        {
            LocalFiles.Audit(root, "launcher", action, "success", details);
        }
        /// <summary>
        /// Errors go both to the status label and to the audit log as a `ui.error` entry.
        /// </summary>
        void ShowError(String message)
        {
            status.Text = message;
            LocalFiles.Audit(root, "launcher", "ui.error", "error", new { error = message });
        }
        /// <summary>
        /// With `includeName: false` (stop and exit paths) the stored host name is kept and any
        /// unsaved edit in the name box is not written. Write failures propagate to the caller,
        /// which shows them.
        /// </summary>
        void SaveSettings(Boolean includeName = true)
        {
            if (includeName) settings.HostName = HostSettings.NormalizeName(hostName.Text);
            settings.Port = (Int32)port.Value; settings.Lan = lan.Checked;
            LocalFiles.Write(
                LocalFiles.In(root, "host-settings.json"), settings);
        }

        /// <summary>
        /// Settings are saved first so the port and LAN choices persist. `Work` reports its own
        /// errors, so the network check runs even if the start failed.
        /// </summary>
        async Task StartBackend()
        {
            try
            {
                SaveSettings();
                await Work("server.start", () => backend.Start(settings.Port, settings.Lan));
                await ConfigureNetwork(false);
            }
            catch (Exception error) { ShowError(error.Message); }
        }

        /// <summary>
        /// Uses the running backend's real port and LAN mode, and the form's values only when it is
        /// stopped. Errors become `networkInfo` text instead of exceptions. `report` is true only
        /// for the button, which also writes the result to the status line.
        /// </summary>
        async Task ConfigureNetwork(Boolean report)
        {
            // Returns silently while another operation is busy, so an automatic check during
            // start-up can be skipped.
            if (busy || IsDisposed) return;
            var servicePort = backend.Running ? backend.Port : (Int32)port.Value;
            var serviceLan = backend.Running ? backend.Lan : lan.Checked;
            busy = true; RefreshState();
            try
            {
                networkInfo = await Task.Run(() => startupRegistration.EnsureLanAccess(
                    servicePort, serviceLan));
                Audit("network.firewall.check", new { port = servicePort, enabled = serviceLan,
                    manual = report, result = networkInfo });
                if (report) status.Text = networkInfo;
            }
            catch (Exception error)
            {
                networkInfo = HostStartup.DescribeError(error);
                LocalFiles.Audit(root, "launcher", "network.firewall.configure", "error",
                    new { port = servicePort, enabled = serviceLan, error = error.ToString() });
                if (report) ShowError(networkInfo);
            }
            finally { busy = false; if (!IsDisposed) RefreshState(); }
        }

        void HideToTray()
        {
            Hide(); Audit("ui.tray.hide", null);
            // The balloon hint appears only the first time the window is hidden in this session.
            if (!trayHint)
            {
                trayHint = true;
                tray.ShowBalloonTip(2500, "AlleRel",
                    "Приложение работает в трее. Двойной щелчок вернёт окно.", ToolTipIcon.Info);
            }
        }

        void RestoreWindow()
        {
            Show(); WindowState = FormWindowState.Normal; Activate();
            Audit("ui.tray.restore", null);
        }

        protected override void WndProc(ref Message m)
        {
            // `unchecked` lets the unsigned message id be compared with the signed `Msg` without
            // an overflow check.
            if (showMessage != 0 && m.Msg == unchecked((Int32)showMessage)) RestoreWindow();
            base.WndProc(ref m);
        }

        void RequestExit(Boolean stopServer)
        {
            // When busy, the stop preference is not saved; the closing handler will refuse the
            // exit anyway and show a wait message.
            if (stopServer && !busy)
            {
                settings.StartServer = false;
                try { SaveSettings(includeName: false); }
                catch (Exception error) { ShowError(error.Message); return; }
            }
            exitRequested = true; stopOnExit = stopServer; Close();
        }

        /// <summary>
        /// Toggles autostart against the current state: save settings, mark busy, log diagnostics,
        /// configure on a worker thread, then take the returned state as current.
        /// </summary>
        async Task ConfigureStartup()
        {
            if (busy) return;
            try { SaveSettings(); }
            catch (Exception error)
            {
                ShowError(error.Message);
                return;
            }
            // The direction is fixed before the call, so the label shown later always matches what
            // was requested.
            Boolean enable = !startupState.Automatic;
            busy = true; RefreshState();
            status.Text = "Настройка автозапуска в Windows…";
            LocalFiles.Audit(root, "launcher", "startup.configure", "start",
                new { enabled = enable, service = HostStartup.Name(root), command = HostStartup.Command(root),
                    elevated = HostStartup.IsAdministrator(), os = Environment.OSVersion.ToString() });
            String failure = null;
            try
            {
                startupState = await Task.Run(() => startupRegistration.Configure(enable));
                // A successful change also counts as tray-at-logon readiness when enabling, and
                // clears any earlier tray error.
                trayStartupReady = enable; trayStartupError = null;
                status.Text = enable
                    ? "Автозапуск включён и подтверждён Windows. Служба запустится при загрузке ПК."
                    : "Автозапуск отключён и подтверждён Windows.";
                if (enable) status.Text += "\nGUI будет появляться в трее после входа этого пользователя Windows.";
                // Enabling autostart doesn't hand over a server started from the GUI; the service
                // takes over only after a manual stop and start.
                if (enable && backend.Running && !startupState.Active)
                    status.Text += "\nТекущий сервер продолжает работать. Для перехода на службу сейчас остановите и запустите сервер кнопками выше.";
                Audit("startup.configure", new { enabled = enable, installed = startupState.Installed,
                    automatic = startupState.Automatic, active = startupState.Active });
            }
            catch (Exception error)
            {
                failure = HostStartup.DescribeError(error);
                ShowError(failure);
                LocalFiles.Audit(root, "launcher", "startup.configure", "error",
                    new { enabled = enable, service = HostStartup.Name(root), error = error.ToString(), message = failure });
            }
            finally
            {
                busy = false;
                if (!IsDisposed) RefreshState();
            }
            // The error callback runs after `finally`, so `busy` is already cleared and the form
            // refreshed before a modal dialog can block.
            if (failure != null && !IsDisposed)
                notifyStartupError(failure);
        }

        /// <summary>
        /// Runs `work` on the thread pool inside the busy gate. It returns without running it when
        /// busy and turns exceptions into status text instead of rethrowing.
        /// </summary>
        async Task Work(String action, Action work)
        {
            if (busy) return;
            busy = true; RefreshState();
            try
            {
                await Task.Run(work);
                status.Text = "Готово";
                Audit(action, null);
            }
            catch (Exception error) { ShowError(error.Message); }
            finally { busy = false; if (!IsDisposed) RefreshState(); }
        }

        String[] Addresses()
        {
            var hosts = new List<String> { "127.0.0.1" };
            if (backend.Lan)
                hosts.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                    .Select(a => a.Address.ToString()).Distinct());
            return hosts.Select(h => "http://" + h + ":" + backend.Port + "/").ToArray();
        }

        /// <summary>
        /// Rebuilt every second by the timer and after each operation. Rereads the startup
        /// registration and the update status file each time, and derives every button's enabled
        /// state from `busy`, `checking` and whether the backend runs.
        /// </summary>
        void RefreshState()
        {
            var running = backend.Running;
            start.Enabled = !busy && !running; stop.Enabled = !busy && running;
            port.Enabled = lan.Enabled = !busy && !running;
            open.Enabled = copy.Enabled = running;
            String startupProblem = null;
            try { startupState = startupRegistration.Read(); }
            catch (Exception error) { startupProblem = HostStartup.DescribeError(error); }
            // The watcher is switched only when idle and not closing or applying: an active
            // service stops the GUI watcher, otherwise it is started.
            if (shown && !busy && !closing && !applying)
            {
                if (startupState.Active) StopWatcher();
                else StartWatcher();
            }
            network.Enabled = startup.Enabled = saveName.Enabled = hostName.Enabled = !busy;
            startup.Text = startupState.Automatic ? "Отключить автозапуск" : "Включить автозапуск";
            startupInfo.Text = startupState.Automatic
                ? "Автозапуск включён: служба LocalSystem запускается до входа пользователя."
                : startupState.Installed
                    ? "Автозапуск выключен. Установленная служба доступна для ручного запуска."
                    : "Автозапуск выключен. Включите его для работы без входа в Windows.";
            startupInfo.Text += startupState.Active
                ? "\nВыход из GUI оставляет службу работать. Крестик скрывает окно в трей."
                : "\nСейчас сервер запускается из GUI. Крестик скрывает окно в трей; «Выход» останавливает сервер.";
            if (startupState.Automatic)
                startupInfo.Text += trayStartupError != null
                    ? "\nGUI при входе: " + trayStartupError
                    : trayStartupReady ? "\nGUI при входе: запуск в трей настроен для этого пользователя."
                    : "\nGUI при входе: проверяется настройка запуска в трей.";
            // A failed registration read replaces the whole startup text; the network line is
            // still appended after it.
            if (startupProblem != null) startupInfo.Text = "Не удалось проверить автозапуск: " + startupProblem;
            if (networkInfo != null) startupInfo.Text += "\n" + networkInfo;
            // While running, the port and LAN controls mirror the backend's real values, not the
            // saved settings.
            if (running) { port.Value = backend.Port; lan.Checked = backend.Lan; }
            state.Text = running ? "Сервер работает · порт " + backend.Port : "Сервер остановлен";
            if (startupState.Active && !backend.OwnsProcess) state.Text += " · служба Windows";
            // URLs are filled once per run and cleared on stop, so each timer tick doesn't undo
            // the selection made by the copy fallback; new addresses appear only after a restart.
            if (running && urls.Text.Length == 0) urls.Text = String.Join(Environment.NewLine, Addresses());
            else if (!running) urls.Text = "";
            var installed = LocalFiles.Installed(root);
            var statusFile = LocalFiles.In(root, ".updates/status.json");
            var result = LocalFiles.Read<UpdateStatus>(statusFile);
            version.Text = "Сервер: " + installed.Backend + " · Веб-интерфейс: " + installed.Web;
            // An in-progress activity message wins; otherwise an available update is announced;
            // otherwise the last check time, or a note if no check has run yet.
            update.Text = result.Activity ?? (result.BackendAvailable
                ? "Доступно обновление сервера " + result.BackendVersion + ". Для установки нажмите «Обновить»."
                : result.CheckedAt == null ? "Проверка обновлений запускается отдельно от сервера."
                    : "Последняя проверка: " + result.CheckedAt);
            if (!String.IsNullOrEmpty(result.Error))
                update.Text += "\nСервер обновлений недоступен или вернул ошибку: " + result.Error
                    + "\nПриложение продолжает работать.";
            install.Enabled = !busy && result.BackendAvailable;
            check.Enabled = !busy && !checking;
        }

        /// <summary>
        /// Builds the updater command line from the mode and the quoted root. `--watch` and
        /// `--apply` get this process's id; other modes get the quoted approved version if one is
        /// given. The default executable is the updater in root.
        /// </summary>
        Process Worker(String mode, String executable = null, String approvedVersion = null)
        {
            return Process.Start(new ProcessStartInfo(executable ?? LocalFiles.In(root, "MivolixUpdater.exe"),
                mode + " " + LauncherProgram.Quote(root) +
                ((mode == "--watch" || mode == "--apply")
                    ? " " + Process.GetCurrentProcess().Id
                    : approvedVersion == null ? "" : " " + LauncherProgram.Quote(approvedVersion)))
            {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = root
            });
        }

        void StartWatcher()
        {
            try
            {
                // Skipped while closing or applying, when the Windows service is active, or when a
                // watcher is still alive.
                if (closing || applying || HostStartup.Read(root).Active ||
                    (watcher != null && !watcher.HasExited)) return;
                if (watcher != null) watcher.Dispose();
                watcher = Worker("--watch");
            }
            catch (Exception error) { ShowError("Проверка обновлений не запустилась: " + error.Message); }
        }

        void StopWatcher()
        {
            if (watcher == null) return;
            // Kill errors are ignored, since the process may exit between the check and the kill.
            // The 3-second wait keeps a stuck process from holding up the UI longer.
            try { if (!watcher.HasExited) { watcher.Kill(); watcher.WaitForExit(3000); } }
            catch { }
            // Always disposed and cleared, so the next `StartWatcher` launches a fresh process.
            watcher.Dispose(); watcher = null;
        }

        async Task RunCheck()
        {
            // Если GUI уже выполняет другую операцию, не стартуем второй
            // независимый процесс и не показываем ложный успех.
            if (checking || busy) return;
            // Uses `checking` instead of `busy`, so server and autostart buttons stay usable while
            // only the check button is disabled.
            checking = true; RefreshState();
            try
            {
                await Task.Run(() =>
                {
                    // Waits up to 60 seconds; the result reaches the form through the status file
                    // read by `RefreshState`, not through the exit code.
                    using (var process = Worker("--check"))
                        if (!process.WaitForExit(60000)) throw new TimeoutException("Проверка ещё выполняется в отдельном процессе");
                });
                Audit("update.check.manual", null);
            }
            catch (Exception error) { ShowError(error.Message); }
            finally { checking = false; if (!IsDisposed) RefreshState(); }
        }

        /// <summary>
        /// Confirms with the user, downloads the approved version through the updater, verifies it,
        /// has the backend prepare, stops everything, writes a restart marker, launches a copied
        /// apply worker and closes. Any failure brings the backend and watcher back.
        /// </summary>
        async Task Install()
        {
            var available = LocalFiles.Read<UpdateStatus>(
                LocalFiles.In(root, ".updates/status.json"));
            // Availability is read again from the status file, because the label may be up to a
            // second out of date.
            if (!available.BackendAvailable || busy) return;
            if (MessageBox.Show(this, "Скачать и установить сервер " + available.BackendVersion + "?\n\n" +
                available.BackendNotes + "\n\nОбновление доступно после завершения текущих операций AlleRel. Очередь печати Windows не блокирует обновление; задания не отменяются, служба печати не перезапускается.",
                "Обновление AlleRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Audit("update.cancel", null); return;
            }
            busy = true; RefreshState();
            Audit("update.approve", new { version = available.BackendVersion });
            Boolean serviceWasRunning = false;
            Exception failure = null;
            try
            {
                // Один фоновый поток получает и проверяет payload. UI остаётся
                // живым; временная ошибка превращается в обычную ошибку окна.
                status.Text = "Скачивается и проверяется обновление…";
                Int32 downloaded = await Task.Run(() =>
                {
                    using (var process = Worker("--download-backend", approvedVersion: available.BackendVersion))
                    {
                        if (!process.WaitForExit(120000))
                            throw new TimeoutException("Загрузка ещё выполняется. Файлы приложения не изменены.");
                        return process.ExitCode;
                    }
                });
                // A non-zero exit code means the download failed; the message comes from the
                // status file's error, if it has one.
                if (downloaded != 0)
                    throw new IOException(
                        LocalFiles.Read<UpdateStatus>(
                            LocalFiles.In(root, ".updates/status.json")).Error
                        ?? "Не удалось скачать обновление");
                // Confirms that the prepared version is exactly the one the user approved, in case
                // the status changed between the dialog and the download.
                if (LocalFiles.Read<UpdateStatus>(
                    LocalFiles.In(root, ".updates/status.json")).DownloadedBackend
                    != available.BackendVersion)
                    throw new IOException("Подтверждённая версия не подготовлена к установке. Повторите проверку обновлений.");

                if (backend.Running)
                {
                    // A running backend is asked to get ready for the update; unless it reports
                    // both ok and prepared, the install stops here with its error.
                    var status = await Task.Run(backend.Prepare);
                    if (!status.Ok || !status.Prepared) throw new IOException(status.Error ?? "Сервер занят");
                }
                status.Text = "Устанавливается обновление…";
                // The service state is recorded before the stop, for the restart marker and for
                // the failure path that restarts the server.
                serviceWasRunning = HostStartup.Read(root).Active;
                StopWatcher();
                await Task.Run(backend.Stop);
                var marker = LocalFiles.In(root, ".updates/restart.json");
                // The marker tells the apply step which version is being installed and whether the
                // service was running before.
                LocalFiles.Write(marker, new ApplyRestart
                {
                    Version = available.BackendVersion,
                    ServiceWasRunning = serviceWasRunning
                });
                // A fresh folder per apply gives the worker its own copy, so the MivolixUpdater.exe
                // in root is not the running file.
                var workerHome = LocalFiles.In(root, ".updates/apply/" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workerHome);
                var worker = Path.Combine(workerHome, "MivolixUpdater.exe");
                File.Copy(LocalFiles.In(root, "MivolixUpdater.exe"), worker);
                // Only the process handle is disposed; the apply worker keeps running with this
                // launcher's process id.
                Worker("--apply", worker).Dispose();
                // With `applying` set, `FormClosing` skips hiding to the tray, the busy refusal
                // and the backend stop, and the watcher is not restarted.
                applying = true; busy = false; Close();
            }
            catch (Exception error) { failure = error; }
            finally { busy = false; if (!IsDisposed) RefreshState(); }
            if (failure != null)
            {
                // A backend that is still running was only prepared, so it is asked to resume; a
                // failed resume is ignored.
                if (backend.Running)
                    try { await Task.Run(backend.Resume); } catch { }
                // A stopped backend is restarted when the user wanted it running or the service
                // had been active.
                if (!backend.Running && (settings.StartServer || serviceWasRunning))
                    await StartBackend();
                ShowError(failure.Message);
                // The watcher is started again only if `StopWatcher` had cleared it during the
                // failed install.
                if (watcher == null) StartWatcher();
            }
        }
    }
}
