/*
 * Builds Avalonia controls in code for the main window: a horizontal strip of four action buttons,
 * two row checkboxes and a row "open target" button. Each button binds its command through the
 * window itself, so the command comes from the window's view model. Its parameter is the button's
 * own inherited DataContext, so one shared command receives whichever item the control sits under.
 * The checkboxes bind two-way to flags on that same inherited DataContext.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace AiAccounting.App.Views;

/// <summary>
/// アクセサリ作業ツールバーと行テンプレート。
/// コマンドはウィンドウの DataContext (MainWindowViewModel) から、
/// CommandParameter は行のデータから取得する。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// アクセサリ作業ツールバー (4 ボタン) を生成する。
    /// </summary>
    public StackPanel BuildAccessoryToolbar()
    {
        // Buttons are added in display order, left to right, with 4 units of spacing between them.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(4, 0, 4, 0)
        };

        // Source = this makes the path start at the window, so DataContext.ContextActions resolves
        // on the window's view model, not the row. The empty Binding() has no path and passes the
        // button's inherited DataContext as the parameter.
        panel.Children.Add(new Button
        {
            Content = "✓ 取込成功",
            Classes = { "CompactMenuBtn" },
            Padding = new Avalonia.Thickness(6, 2, 6, 2),
            FontSize = 11.0,
            [!Button.CommandProperty] = new Binding("DataContext.ContextActions.MarkImportSucceededCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding()
        });

        panel.Children.Add(new Button
        {
            Content = "⚠ 失敗記録",
            Classes = { "CompactMenuBtn" },
            Padding = new Avalonia.Thickness(6, 2, 6, 2),
            FontSize = 11.0,
            [!Button.CommandProperty] = new Binding("DataContext.ContextActions.RecordFailureCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding()
        });

        // Same wiring as the first button; only the command name under ContextActions differs.
        panel.Children.Add(new Button
        {
            Content = "🔄 再出力",
            Classes = { "CompactMenuBtn" },
            Padding = new Avalonia.Thickness(6, 2, 6, 2),
            FontSize = 11.0,
            [!Button.CommandProperty] = new Binding("DataContext.ContextActions.ReexportCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding()
        });

        panel.Children.Add(new Button
        {
            Content = "📂 開く",
            Classes = { "CompactMenuBtn" },
            Padding = new Avalonia.Thickness(6, 2, 6, 2),
            FontSize = 11.0,
            [!Button.CommandProperty] = new Binding("DataContext.ContextActions.OpenCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding()
        });

        return panel;
    }

    /// <summary>
    /// 行の選択フラグを双方向で表示するチェックボックス。
    /// </summary>
    public CheckBox BuildSelectedCheckBox()
    {
        // TwoWay writes a user's click back to IsSelected. With no Source, the path resolves on
        // the checkbox's inherited DataContext.
        return new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// 行の対象フラグを双方向で表示するチェックボックス。
    /// </summary>
    public CheckBox BuildIncludedCheckBox()
    {
        // Same as the selection checkbox, but bound to IsIncluded.
        return new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("IsIncluded") { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// 行の対象を開くボタン。
    /// </summary>
    public Button BuildOpenTargetButton()
    {
        // The command is resolved through the window's DataContext.BindingFolder, not
        // ContextActions. The parameter is still the button's inherited DataContext.
        return new Button
        {
            Content = "対象を開く →",
            Classes = { "CompactMenuBtn" },
            Padding = new Avalonia.Thickness(6, 2, 6, 2),
            FontSize = 11.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("DataContext.BindingFolder.OpenTargetCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding()
        };
    }
}
