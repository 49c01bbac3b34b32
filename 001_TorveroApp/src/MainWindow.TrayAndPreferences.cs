using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
    private void InitializeTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();

        System.Windows.Forms.ToolStripMenuItem AddItem(string key, EventHandler handler)
        {
            // Name keeps the localization key so UpdateTrayLanguage can re-translate each item
            // after a language change.
            var item = new System.Windows.Forms.ToolStripMenuItem(L(key), null, handler) { Name = key };
            menu.Items.Add(item);
            return item;
        }

        AddItem("ShowTorvero", (_, _) => RestoreWindow());
        var disconnect = AddItem("DisconnectAction",
            async (_, _) =>
            {
                await DisconnectAsync().ConfigureAwait(true);
                NotifyStopped();
            });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var modes = new[]
        {
            (Item: AddItem("RoutingRuleMode", TrayMode_Click), Mode: "exclude"),
            (Item: AddItem("RoutingGlobalMode", TrayMode_Click), Mode: "global"),
            (Item: AddItem("RoutingDirectMode", TrayMode_Click), Mode: "direct"),
            (Item: AddItem("ConnectionModeTun", TrayMode_Click), Mode: "tun"),
            (Item: AddItem("ConnectionModeProxy", TrayMode_Click), Mode: "systemProxy")
        };
        // The Tag string is the value TrayMode_Click passes on and the one Opening compares
        // against ModeText, so the two must stay spelled alike.
        foreach (var mode in modes) mode.Item.Tag = mode.Mode;
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var reconnect = AddItem("AutoReconnectPrompt", (_, _) =>
        {
            // The new value is flipped from the stored preference, not from the item's Checked
            // state.
            var enabled = !UiPreferencesStore.Current.AutoReconnect;
            SetAutoReconnect(enabled);
        });
        var speeds = AddItem("DesktopTrayRates", (_, _) =>
        {
            var enabled = !UiPreferencesStore.Current.TrayShowRates;
            PersistPreferenceFlag(p => p with { TrayShowRates = enabled });
            ApplyDesktopPreferences();
        });
        var startup = AddItem("DesktopTrayStartup", (_, _) => ToggleWindowsStartup());
        var copyProxy = AddItem("DesktopCopyProxy", (_, _) => CopyCurrentProxyCommand());
        AddItem("ExportDiagnostics", (_, _) => ExportDiagnosticsSummary());
        AddItem("DesktopTrayMessages", async (_, _) =>
        {
            var items = await NotificationCenter.FetchAsync(
                viewModel.SubscriptionUrl, CreateHttpClient(), state.CancellationToken).ConfigureAwait(true);
            ShowNotifications(items);
        });
        AddItem("DesktopTrayNetwork", async (_, _) =>
        {
            var network = await DesktopInboundProbe.DetectAsync(state.CancellationToken).ConfigureAwait(true);
            Dispatcher.Invoke(() => ShowNetworkDiagnostic(network, state.Current == ConnectionState.Connected));
        });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        AddItem("Exit", async (_, _) => await QuitAsync().ConfigureAwait(true));

        menu.Opening += async (_, _) =>
        {
            DesktopPreferences preferences = UiPreferencesStore.Current;
            var showRates = preferences.TrayShowRates;
            speeds.Checked = showRates;
            startup.Checked = WindowsStartupEnabled();
            copyProxy.Enabled = state.Current == ConnectionState.Connected;

            // The mode is read fresh each time the menu opens, and the check marks are set only
            // after this await completes.
            DesktopConnectionMode? currentMode =
                await LoadCurrentConnectionModeAsync().ConfigureAwait(true);
            reconnect.Checked = preferences.AutoReconnect;
            // Disconnect stays available in every state except Idle, including the transitional
            // ones.
            disconnect.Enabled = state.Current is ConnectionState.Connected or ConnectionState.Connecting
                or ConnectionState.Switching or ConnectionState.Disconnecting or ConnectionState.Reconnecting;
            Dispatcher.Invoke(() =>
            {
                foreach (var mode in modes)
                    mode.Item.Checked = currentMode.HasValue
                        && string.Equals(Convert.ToString(mode.Item.Tag),
                            ModeText(currentMode.Value), StringComparison.Ordinal);
            });
            Dispatcher.Invoke(() =>
            {
                NodeCombo.IsEnabled = state.Current is ConnectionState.Idle
                    or ConnectionState.Connected or ConnectionState.Switching;
                NodeSelectComboBox.IsEnabled = state.Current is ConnectionState.Idle or ConnectionState.Connected;
            });
        };

        tray.Icon = TrayIconFactory.Create();
        tray.Text = L("ProductName") + " · " + L("StateIdle");
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += (_, _) => RestoreWindow();
        tray.BalloonTipClicked += (_, _) =>
        {
            if (notificationUrl is { } url)
            {
                var browser = Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                // Process.Start can return null when the shell hands the URL to an existing
                // process. Only the returned handle is released; the browser keeps running.
                browser?.Dispose();
            }
        };
    }

    private async void TrayMode_Click(object sender, EventArgs e)
    {
        // Clicks from items without a string Tag are ignored.
        if (sender is not System.Windows.Forms.ToolStripMenuItem { Tag: string mode })
            return;
        await ApplyConnectionModeAsync(LiveRoutingMode(mode)).ConfigureAwait(true);
        await LoadCurrentConnectionModeAsync().ConfigureAwait(true);
    }

    private void OpenTrayAccountSection(string section)
    {
        RestoreWindow();
        MainNavigation.SelectedItem = AccountTab;
        ShowAccountSection(section);
    }

    private static bool WindowsStartupEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LoginStartupPath, false);
            var executable = Environment.ProcessPath;
            // Login start counts as on only when the value is exactly this process's quoted path,
            // ignoring case. A value pointing at another path reads as off, so toggling overwrites
            // it.
            return !string.IsNullOrEmpty(executable)
                && string.Equals(key?.GetValue(LoginStartupName) as string,
                    $"\"{executable}\"", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("preferences.startup", ex);
            return false;
        }
    }

    private void ToggleWindowsStartup()
    {
        var executable = Environment.ProcessPath;
        // With no process path, nothing is written, since the stored value must name this
        // executable.
        if (string.IsNullOrEmpty(executable))
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LoginStartupPath);
            // The toggle follows the registry's current state, not the menu check. DeleteValue
            // with false does not throw if the value is already gone.
            if (WindowsStartupEnabled())
                key.DeleteValue(LoginStartupName, false);
            else
                key.SetValue(LoginStartupName, $"\"{executable}\"", RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            ShowError(ex, false);
        }
    }

    private void UpdateTrayLanguage()
    {
        // OfType skips the separators, and items without a name keep their text.
        if (tray.ContextMenuStrip is not { } menu) return;
        foreach (var item in menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>())
            if (item.Name is { Length: > 0 } key)
                item.Text = L(key);
        UpdateTray();
    }

    private void RestoreWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void UpdateTray()
    {
        var node = viewModel.NodeName;
        var duration = connectionStartedAt is { } starts
            ? $" · {DateTimeOffset.UtcNow - starts:hh\\:mm\\:ss}" : "";
        var text = UiPreferencesStore.Current.TrayShowRates && state.Current == ConnectionState.Connected
            ? viewModel.Home.Speed + " · " + node
            : $"{L("ProductName")} · {viewModel.State} · {node}{duration}";
        // The tooltip is cut to at most 63 characters, so a long node name can be dropped from the
        // end. For example, an 80-character text keeps only its first 63.
        tray.Text = text[..Math.Min(63, text.Length)];
    }

    private static string L(string key, params object[] arguments)
        => LocalizedText.Get(key, arguments);
}
