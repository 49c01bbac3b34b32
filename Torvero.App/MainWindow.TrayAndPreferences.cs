/*
 * Sets up the notification-area icon and its context menu, keeps the icon's tooltip and menu texts
 * current, and reads or flips a per-user registry entry that starts the program at login. Menu
 * handlers live on a TrayMenuScope object, except the mode items, whose clicks go to
 * TrayMenuItem_Click with the mode string in Tag. Each item stores its localization key in Name,
 * so UpdateTrayLanguage can translate the menu again later and then refresh the tooltip through
 * UpdateTray.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
    private void InitializeTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();

        // Storing the key as Name is what lets UpdateTrayLanguage re-translate the item. Items are
        // appended in call order, so the order of AddItem calls below is the menu's order.
        System.Windows.Forms.ToolStripMenuItem AddItem(string key, EventHandler handler)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(L(key), null, handler) { Name = key };
            menu.Items.Add(item);
            return item;
        }

        // The handlers are TrayMenuScope's: it holds the window, the menu and the items that
        // Menu_Opening refreshes each time the menu opens.
        var scope = new TrayMenuScope { window = this, menu = menu };
        AddItem("ShowTorvero", scope.Open_Click);
        var disconnect = AddItem("DisconnectAction", scope.Disconnect_Click);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var modes = new[]
        {
            (Item: AddItem("RoutingRuleMode", TrayMenuItem_Click), Mode: "exclude"),
            (Item: AddItem("RoutingGlobalMode", TrayMenuItem_Click), Mode: "global"),
            (Item: AddItem("RoutingDirectMode", TrayMenuItem_Click), Mode: "direct"),
            (Item: AddItem("ConnectionModeTun", TrayMenuItem_Click), Mode: "tun"),
            (Item: AddItem("ConnectionModeProxy", TrayMenuItem_Click), Mode: "systemProxy")
        };
        // The Tag string is the value TrayMenuItem_Click applies and the one Menu_Opening compares
        // with the saved RoutingSettings, so the two must stay spelled alike.
        foreach (var mode in modes) mode.Item.Tag = mode.Mode;
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var reconnect = AddItem("AutoReconnectPrompt", scope.AutoReconnect_Click);
        var speeds = AddItem("DesktopTrayRates", scope.ShowRates_Click);
        var startup = AddItem("DesktopTrayStartup", scope.Startup_Click);
        var copyProxy = AddItem("DesktopCopyProxy", scope.CopyProxy_Click);
        AddItem("ExportDiagnostics", scope.ExportDiagnostics_Click);
        AddItem("DesktopTrayMessages", scope.Support_Click);
        AddItem("DesktopTrayNetwork", scope.Network_Click);
        AddItem("AccountAppearance", scope.Appearance_Click);
        AddItem("Settings", scope.Settings_Click);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        AddItem("Exit", scope.Exit_Click);

        (scope.disconnect, scope.reconnect, scope.speeds, scope.startup, scope.copyProxy, scope.modes) =
            (disconnect, reconnect, speeds, startup, copyProxy, modes);
        menu.Opening += scope.Menu_Opening;

        tray.Icon = TrayIconFactory.Create();
        tray.Text = L("ProductName") + " · " + L("StateIdle");
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += (_, _) => RestoreWindow();
        tray.BalloonTipClicked += (_, _) =>
        {
            // Nothing happens unless a notification URL has been stored. The URL is opened through
            // the shell, and Process.Start may return null when no new process is started, hence
            // the null-conditional Dispose.
            if (notificationUrl is { } url)
            {
                var browser = Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                browser?.Dispose();
            }
        };
    }

    private void OpenTrayAccountSection(string section)
    {
        RestoreWindow();
        MainNavigation.SelectedItem = AccountTab;
        ShowAccountSection(section);
    }

    /// <summary>
    /// A true result needs the stored value to equal the quoted current executable path, ignoring
    /// case. A missing key or value, an empty process path, or a registry error all give false, and
    /// errors are only logged.
    /// </summary>
    private static bool WindowsStartupEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LoginStartupPath, false);
            var executable = Environment.ProcessPath;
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

    /// <summary>
    /// CreateSubKey opens the key writable, creating it if absent. The current state is then read
    /// through WindowsStartupEnabled, and the quoted path written here is the form that check
    /// compares against. DeleteValue with false does not throw if the value is already gone.
    /// </summary>
    private void ToggleWindowsStartup()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LoginStartupPath);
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
        // Separators are skipped by OfType, and only items with a non-empty Name are
        // re-translated. UpdateTray runs afterwards because the tooltip also holds localized text.
        if (tray.ContextMenuStrip is not { } menu) return;
        foreach (var item in menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>())
            if (item.Name is { Length: > 0 } key)
                item.Text = L(key);
        UpdateTray();
    }

    private void RestoreWindow()
    {
        Show();
        WindowState = System.Windows.WindowState.Normal;
        Activate();
    }

    private void UpdateTray()
    {
        var node = viewModel.NodeName;
        // Hours come from TotalHours, so they are not capped at 24. For example, 25 h 3 min 7 s
        // gives " · 25:03:07", and 1 h 2 min 5 s gives " · 01:02:05". With no start time the
        // suffix is empty.
        var duration = connectionStartedAt is { } starts && DateTimeOffset.UtcNow - starts is var elapsed
            ? $" · {(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}" : "";
        // The rate text is shown only when that preference is on and the state is Connected.
        // Otherwise the product name, the state and the node are shown, with the duration
        // appended.
        var text = UiPreferencesStore.Current.TrayShowRates && state.Current == ConnectionState.Connected
            ? viewModel.Home.Speed + " · " + node
            : $"{L("ProductName")} · {viewModel.State} · {node}{duration}";
        // Longer text keeps only its first 63 characters, so a 70-character string loses its last
        // 7.
        tray.Text = text[..Math.Min(63, text.Length)];
    }

    private static string L(string key, params object[] arguments)
        => LocalizedText.Get(key, arguments);
}
