/*
 * Starts the app host, shows the main window bound to its view model, and checks that each target
 * name passed to NavigateTo, and each Ctrl+digit shortcut, selects the matching tab of the
 * window's first TabControl. Both checks run against one window, so the final checks read the
 * settings and client sub-tab indices left after all these moves.
 */
using AiAccounting.App.Views;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Xunit;

namespace AiAccounting.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task WindowOpensOnTheSeededClientAndEveryTargetShowsItsScreen()
    {
        var host = await TestAppHost.StartAsync();
        var window = new MainWindow { DataContext = host.Main };
        window.Show();

        Assert.Equal("株式会社サンプル商事 (標準帳簿)", host.Main.SelectedClient?.Name);
        var tabs = window.GetLogicalDescendants().OfType<TabControl>().First();

        // Several targets share a tab (three on tab 3, five on tab 4), and only the tab is checked
        // for each one, not the sub-screen it picks.
        var targets = new (string Target, int Tab)[]
        {
            ("COA", 1), ("RULES", 2), ("CLIENT_LIST", 3), ("CLIENT_YAYOI", 3), ("CLIENT_EXPORTS", 3),
            ("SYS_MODELS", 4), ("SYS_POLICY", 4), ("SYS_STORAGE", 4), ("SYS_AUDIT", 4), ("SYS_USERS", 4),
            ("LICENSING", 5), ("DASHBOARD", 6), ("WORKSPACE", 0)
        };
        foreach (var (target, tab) in targets)
        {
            host.Main.NavigateTo(target);
            Assert.Equal(tab, tabs.SelectedIndex);
            Assert.True(((TabItem)tabs.Items[tab]!).IsSelected);
        }
        var keys = new[] { PhysicalKey.Digit1, PhysicalKey.Digit2, PhysicalKey.Digit3, PhysicalKey.Digit4, PhysicalKey.Digit5, PhysicalKey.Digit6, PhysicalKey.Digit7 };
        // The keys are pressed from Ctrl+7 down to Ctrl+1, so every press must change the tab;
        // Ctrl+N selects tab N−1, which ends on tab 0.
        for (int i = keys.Length - 1; i >= 0; i--)
        {
            window.KeyPressQwerty(keys[i], RawInputModifiers.Control);
            Assert.Equal(i, tabs.SelectedIndex);
        }
        Assert.Equal(0, host.Main.SelectedSettingsSubTabIndex);
        Assert.Equal(1, host.Main.ClientSettings.SelectedClientSubTabIndex);
        window.Close();
    }
}
