/*
 * Builds, in code, the controls that list and detail item templates create, and each call returns
 * a fresh control tree for one item. Text is bound by property name to the item's data context, so
 * any row object exposing DisplayText, Title, Badge, Description or Status can feed them. Brushes
 * come from resource lookups by key rather than fixed colors. The delete button reaches past its
 * row to a command on the window's data context and passes the row as the argument.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace AiAccounting.App.Views;

public partial class MainWindow : Window
{
    /// <summary>一覧・明細のテンプレートが生成する項目コントロール。</summary>
    private static class ItemTemplateBuilders
    {
        /// <summary>文字列を 1 行表示する項目。</summary>
        public static Control BuildTextItem()
        {
            var text = new TextBlock();
            // The binding resolves against whatever object becomes this TextBlock's data context,
            // which is the row the template is applied to.
            text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            return text;
        }

        /// <summary>番号バッジ／見出し／説明／状態を横並びにしたカード項目。</summary>
        public static Control BuildCardItem()
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 2, 0, 2),
            };
            // Resource observables resolve the key from where the card sits in the tree and push a
            // new brush whenever that resource changes, so existing cards follow theme switches.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardPanelBg"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("CardPanelBorder"));

            // Column widths are a 24 px badge, a 185 px title, a description that takes all
            // remaining width, and a status sized to its content. For example, with a 600 px grid
            // and a 60 px status, the description gets 600 - 24 - 185 - 60 = 331 px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(185, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                },
            };
            card.Child = grid;

            // A corner radius of 10 on an 18 by 18 box is more than half the side, so the badge
            // renders as a circle.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(badge, 0);
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BadgeChipBg"));

            var badgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("AccentTextFg"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            var title = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("AppWindowFg"));
            grid.Children.Add(title);

            var description = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(description, 2);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("MutedTextFg"));
            grid.Children.Add(description);

            // MaxWidth 220 with ellipsis trimming caps the Auto column, so a long status is cut
            // short instead of squeezing the star-sized description column toward zero.
            var status = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(status, 3);
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            // Every status uses the same success brush, whatever its text says.
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("SuccessTextFg"));
            grid.Children.Add(status);

            return card;
        }

        /// <summary>明細行の削除ボタン。コマンドはウィンドウの ViewModel 側、引数は行自身。</summary>
        public static Control BuildDeleteLineButton()
        {
            var button = new Button
            {
                Content = "🗑",
                Padding = new Thickness(6, 1, 6, 1),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            button.Classes.Add("CompactMenuBtn");
            // The source is the element named RootWindow rather than the row, so the path walks
            // from the window's data context to DetailEditor's delete command, and every row
            // shares that one command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.DetailEditor.DeleteLineCommand")
            {
                ElementName = "RootWindow",
            });
            // A path-less binding yields the button's own data context, which is the row, so the
            // shared command learns which line to delete.
            button.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(button, "この明細行を削除");
            return button;
        }
    }
}
