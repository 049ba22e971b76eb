/*
 * Sets up the main window's navigation: the constructor hooks this window to the data-entry view
 * model's dashboard-navigation event, then shows or hides each dashboard menu entry from the
 * license's view permissions. Menu separators follow the visible groups above them. A helper
 * builds the per-client switch button, whose command comes from the window's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using AiAccounting.App.ViewModels;

namespace AiAccounting.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Subscribe to NavigateToDashboardRequested after VM is set
        var vm = (MainWindowViewModel)DataContext!;
        // DataContext must already hold a MainWindowViewModel with a non-null
        // CreateDataEntryViewModel after InitializeComponent, or this throws. Removing before
        // adding keeps at most one copy of this window's handler on the event.
        vm.CreateDataEntryViewModel!.NavigateToDashboardRequested -= OnNavigateToDashboard;
        vm.CreateDataEntryViewModel!.NavigateToDashboardRequested += OnNavigateToDashboard;

        // ★★★ Permission-based navigation menu ★★★
        var hasViewDashboard = LicenseManager.CanView(LicenseManager.PermDashboard)
                            || LicenseManager.CanView(LicenseManager.PermDashboardHealth);
        var hasViewBusiness = LicenseManager.CanView(LicenseManager.PermBusinessSummary);
        var hasViewInventory = LicenseManager.CanView(LicenseManager.PermInventory)
                              || LicenseManager.CanView(LicenseManager.PermInventoryMapping);
        var hasViewOperations = LicenseManager.CanView(LicenseManager.PermFileWatcher)
                               || LicenseManager.CanView(LicenseManager.PermAudit);
        var hasViewSystem = LicenseManager.CanView(LicenseManager.PermClientManagement)
                           || LicenseManager.CanView(LicenseManager.PermCompanyProfile)
                           || LicenseManager.CanView(LicenseManager.PermBillingManagement);

        DashboardMenuItem.IsVisible = hasViewDashboard;
        BusinessDashboardMenuItem.IsVisible = hasViewBusiness;
        InventoryDashboardMenuItem.IsVisible = hasViewInventory;
        OperationsDashboardMenuItem.IsVisible = hasViewOperations;
        SystemDashboardMenuItem.IsVisible = hasViewSystem;
        // Each separator shows when any group listed above it is visible. For example, with only
        // inventory permission, separator 1 stays hidden and separators 2 to 4 show.
        MenuSeparator1.IsVisible = hasViewDashboard || hasViewBusiness;
        MenuSeparator2.IsVisible = hasViewDashboard || hasViewBusiness || hasViewInventory;
        MenuSeparator3.IsVisible = hasViewDashboard || hasViewBusiness || hasViewInventory ||
                                  hasViewOperations;
        MenuSeparator4.IsVisible = hasViewDashboard || hasViewBusiness || hasViewInventory ||
                                  hasViewOperations || hasViewSystem;
    }

    // Button shown for each client entry: switches the active client to the item it is bound to
    private Button BuildSwitchClientButton()
    {
        var button = new Button
        {
            Content = "この顧問先に切替 →",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add("PrimaryBtn");
        // Source is the window, so the command resolves on the window's view model rather than on
        // the client item that the button's own DataContext holds.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SwitchClientCommand") { Source = this });
        // A path-less binding passes the button's own DataContext, the bound client item, as the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
