/*
 * Builds the control tree of one batch card in code: a header with a badge, name, status chip and
 * an inline note editor, then five counts, a progress bar, a token-usage panel and three action
 * buttons. BuildBatchCard stacks the section builders in order, and each builder returns a new
 * subtree. Shared helpers create text blocks and attach brushes through dynamic resources. Text,
 * counts and note state bind to paths on the card's DataContext, which is one batch item, while
 * the action buttons reach commands through the element named RootWindow and pass the batch as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AiAccounting.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed brush for the processing count. It is passed to StatCard directly instead of a
        /// resource key, so unlike the other counts it does not follow resource changes.
        /// </summary>
        private static readonly IBrush ProcessingCountBrush = new ImmutableSolidColorBrush(0xFF38BDF8);

        // Card shown for each batch in the batch list.
        private static Control BuildBatchCard()
        {
            // The five sections stack top to bottom in the listed order. Every call builds new
            // instances, because an Avalonia control can have only one parent and each card needs
            // its own tree.
            var card = new Border
            {
                Width = 415,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14, 12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        BuildBatchHeader(),
                        BuildStatusCounts(),
                        BuildProgress(),
                        BuildTokenUsage(),
                        BuildBatchActions()
                    }
                }
            };
            // Brushes come from resources by key through a dynamic binding, so they update when
            // the resource value changes, for example on a theme switch.
            WithResource(card, Border.BackgroundProperty, "PreviewWellBg");
            WithResource(card, Border.BorderBrushProperty, "CardPanelBorder");
            return card;
        }

        /// <summary>
        /// Three columns and two rows. The badge sits in column 0, the title in the star column 1
        /// and the status chip in column 2. Row 1 holds the note panel spanning columns 1 and 2, so
        /// it lines up under the title rather than under the badge.
        /// </summary>
        private static Control BuildBatchHeader()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };

            // The badge is a 36 by 36 chip with fixed text; only the name, subtitle and status in
            // the header are bound.
            var badgeText = Caption("BATCH", 9, "AccentTextFg");
            badgeText.FontWeight = FontWeight.Bold;
            badgeText.HorizontalAlignment = HorizontalAlignment.Center;
            badgeText.VerticalAlignment = VerticalAlignment.Center;
            var badge = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = badgeText
            };
            WithResource(badge, Border.BackgroundProperty, "BadgeChipBg");
            WithResource(badge, Border.BorderBrushProperty, "BadgeChipBorder");
            Grid.SetRow(badge, 0);
            Grid.SetColumn(badge, 0);
            header.Children.Add(badge);

            var name = BoundText("DisplayName", 15, "AppWindowFg");
            name.FontWeight = FontWeight.Bold;
            name.VerticalAlignment = VerticalAlignment.Center;
            var editButton = new Button
            {
                Content = "編集",
                Padding = new Thickness(6, 1),
                FontSize = 10
            };
            editButton.Classes.Add("CompactMenuBtn");
            // The command path is relative to the batch item, the same BeginEditNoteCommand the
            // note button uses, so either button opens the editor. Unlike ActionButton, it does
            // not go through RootWindow.
            editButton.Bind(Button.CommandProperty, new Binding("BeginEditNoteCommand"));
            ToolTip.SetTip(editButton, "バッチ備考を編集");
            var titleBlock = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { name, editButton }
                    },
                    BoundText("SubtitleText", 11, "MutedTextFg")
                }
            };
            Grid.SetRow(titleBlock, 0);
            Grid.SetColumn(titleBlock, 1);
            header.Children.Add(titleBlock);

            // The status text sits in a pill-shaped chip (corner radius 12) that reuses the
            // badge's background and border resources.
            var status = BoundText("StatusLabel", 11, "AccentTextFg");
            status.FontWeight = FontWeight.Bold;
            var statusChip = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Child = status
            };
            WithResource(statusChip, Border.BackgroundProperty, "BadgeChipBg");
            WithResource(statusChip, Border.BorderBrushProperty, "BadgeChipBorder");
            Grid.SetRow(statusChip, 0);
            Grid.SetColumn(statusChip, 2);
            header.Children.Add(statusChip);

            // The note panel occupies the header's second row; the badge column is left empty
            // there.
            var notePanel = BuildNotePanel();
            Grid.SetRow(notePanel, 1);
            Grid.SetColumn(notePanel, 1);
            Grid.SetColumnSpan(notePanel, 2);
            header.Children.Add(notePanel);

            return header;
        }

        /// <summary>
        /// Overlays two alternatives in one Panel: a clickable note summary and an editor grid.
        /// Their IsVisible bindings are opposites, IsEditingNote and its negation, so only one of
        /// them shows at a time as the batch item changes IsEditingNote.
        /// </summary>
        private static Control BuildNotePanel()
        {
            var notePrefix = Caption("備考:", 11, "MutedTextFg");
            notePrefix.VerticalAlignment = VerticalAlignment.Center;
            var noteText = BoundText("NoteDisplay", 11, "AccentTextFg");
            // Long notes are capped at 290 px and cut with a trailing ellipsis instead of growing
            // the button.
            noteText.MaxWidth = 290;
            noteText.TextTrimming = TextTrimming.CharacterEllipsis;
            noteText.VerticalAlignment = VerticalAlignment.Center;
            var noteButton = new Button
            {
                Padding = new Thickness(6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { notePrefix, noteText }
                }
            };
            noteButton.Classes.Add("CompactMenuBtn");
            // The leading ! is Avalonia's binding negation, so the summary button hides while the
            // note is being edited.
            noteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEditingNote"));
            noteButton.Bind(Button.CommandProperty, new Binding("BeginEditNoteCommand"));
            ToolTip.SetTip(noteButton, "クリックして備考を編集・保存");

            var noteInput = new TextBox
            {
                Watermark = "備考を入力 (例: 6月分交通費・領収書)",
                FontSize = 11,
                Padding = new Thickness(6, 3),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 4, 0)
            };
            // TextBox.Text binds two-way by default, so typed text is written back to EditingNote
            // on the batch item.
            noteInput.Bind(TextBox.TextProperty, new Binding("EditingNote"));
            Grid.SetColumn(noteInput, 0);

            var saveButton = new Button
            {
                Content = "保存",
                Padding = new Thickness(8, 3),
                FontSize = 11,
                Margin = new Thickness(0, 0, 4, 0)
            };
            saveButton.Classes.Add("PrimaryBtn");
            saveButton.Bind(Button.CommandProperty, new Binding("SaveNoteCommand"));
            Grid.SetColumn(saveButton, 1);

            var cancelButton = new Button
            {
                Content = "×",
                Padding = new Thickness(6, 3),
                FontSize = 11
            };
            cancelButton.Classes.Add("CompactMenuBtn");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelEditNoteCommand"));
            ToolTip.SetTip(cancelButton, "キャンセル");
            Grid.SetColumn(cancelButton, 2);

            // The star column gives the input all the width left after the Auto columns of the
            // save and cancel buttons.
            var noteEditor = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children = { noteInput, saveButton, cancelButton }
            };
            noteEditor.Bind(Visual.IsVisibleProperty, new Binding("IsEditingNote"));

            return new Panel
            {
                Margin = new Thickness(0, 4, 0, 0),
                Children = { noteButton, noteEditor }
            };
        }

        /// <summary>
        /// Five equal columns, in order: total, processing, needs review, confirmed, failed. The
        /// first cell has no left margin and the last has no right margin, so the outer edges stay
        /// flush and each inner gap is 4 + 2 = 6 px.
        /// </summary>
        private static Control BuildStatusCounts()
        {
            return new UniformGrid
            {
                Columns = 5,
                Children =
                {
                    StatCard("総ファイル", "TotalCount", new Thickness(0, 0, 4, 0), "AppWindowFg"),
                    StatCard("処理中", "ProcessingCount", new Thickness(2, 0, 4, 0), null, ProcessingCountBrush),
                    StatCard("要確認", "NeedsReviewCount", new Thickness(2, 0, 4, 0), "WarningTextFg"),
                    StatCard("確認済", "ConfirmedCount", new Thickness(2, 0, 4, 0), "SuccessTextFg"),
                    StatCard("失敗", "FailedCount", new Thickness(2, 0, 0, 0), "MutedTextFg")
                }
            };
        }

        /// <summary>
        /// A given valueForeground takes precedence. Otherwise the caller must supply
        /// valueForegroundKey, because the ! only tells the compiler it is non-null.
        /// </summary>
        private static Control StatCard(string label, string valuePath, Thickness margin, string? valueForegroundKey, IBrush? valueForeground = null)
        {
            var caption = Caption(label, 10, "MutedTextFg");
            caption.HorizontalAlignment = HorizontalAlignment.Center;

            // Passing null here skips BoundText's resource binding, so the foreground is set
            // exactly once below, either locally or through a resource.
            var value = BoundText(valuePath, 14, null);
            value.FontWeight = FontWeight.Bold;
            if (valueForeground != null)
                value.Foreground = valueForeground;
            else
                WithResource(value, TextBlock.ForegroundProperty, valueForegroundKey!);
            value.HorizontalAlignment = HorizontalAlignment.Center;

            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 6),
                Margin = margin,
                Child = new StackPanel
                {
                    Spacing = 2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { caption, value }
                }
            };
            WithResource(card, Border.BackgroundProperty, "CardPanelBg");
            WithResource(card, Border.BorderBrushProperty, "CardPanelBorder");
            return card;
        }

        /// <summary>
        /// The caption goes in the star column on the left and the bound ProgressText in the Auto
        /// column on the right, with the bar underneath.
        /// </summary>
        private static Control BuildProgress()
        {
            var caption = Caption("処理・確認進捗", 11, "MutedTextFg");
            Grid.SetColumn(caption, 0);
            var progressText = BoundText("ProgressText", 11, "AppWindowFg");
            progressText.FontWeight = FontWeight.Bold;
            Grid.SetColumn(progressText, 1);

            // The range is fixed at 0 to 100, so ProgressPercent is read on a percent scale; a
            // value of 37.5 fills 37.5% of the bar.
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 8,
                CornerRadius = new CornerRadius(4)
            };
            bar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));

            return new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { caption, progressText }
                    },
                    bar
                }
            };
        }

        /// <summary>
        /// A bordered panel with a title row showing the formatted total, over three equal cells
        /// for input, output and thinking tokens.
        /// </summary>
        private static Control BuildTokenUsage()
        {
            var title = Caption("トークン消費内訳", 11, "AppWindowFg");
            title.FontWeight = FontWeight.SemiBold;
            Grid.SetColumn(title, 0);
            // N0 formats the number with digit grouping and no decimals under the current culture.
            // For example, 1234567 shows as 合計 1,234,567 tokens where the culture groups with
            // commas.
            var total = BoundText("TotalTokens", 11, "AccentTextFg", "合計 {0:N0} tokens");
            total.FontWeight = FontWeight.Bold;
            Grid.SetColumn(total, 1);

            var panel = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6),
                Child = new StackPanel
                {
                    Spacing = 5,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children = { title, total }
                        },
                        new UniformGrid
                        {
                            Columns = 3,
                            Children =
                            {
                                TokenCell("IN (Prompt)", "InputTokens", new Thickness(0, 0, 4, 0), "AppWindowFg"),
                                TokenCell("OUT (Output)", "OutputTokens", new Thickness(2, 0, 4, 0), "AppWindowFg"),
                                TokenCell("THINKING", "ThinkingTokens", new Thickness(2, 0, 0, 0), "AccentTextFg")
                            }
                        }
                    }
                }
            };
            WithResource(panel, Border.BackgroundProperty, "CardPanelBg");
            WithResource(panel, Border.BorderBrushProperty, "CardPanelBorder");
            return panel;
        }

        /// <summary>
        /// Unlike StatCard, this always takes a resource key and formats the value with N0. It
        /// draws no border, only a background well.
        /// </summary>
        private static Control TokenCell(string label, string valuePath, Thickness margin, string valueForegroundKey)
        {
            var caption = Caption(label, 10, "MutedTextFg");
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            var value = BoundText(valuePath, 12, valueForegroundKey, "{0:N0}");
            value.FontWeight = FontWeight.Bold;
            value.HorizontalAlignment = HorizontalAlignment.Center;

            var cell = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 4),
                Margin = margin,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { caption, value }
                }
            };
            WithResource(cell, Border.BackgroundProperty, "PreviewWellBg");
            return cell;
        }

        /// <summary>
        /// In the column layout "*,6,Auto,6,Auto", the review button stretches over the leftover
        /// width, the fixed 6 px columns 1 and 3 stay empty as gaps, and confirm and export size to
        /// their content.
        /// </summary>
        private static Control BuildBatchActions()
        {
            var review = ActionButton("仕訳審査へ →", "PrimaryBtn", "OpenBatchReviewCommand");
            review.HorizontalAlignment = HorizontalAlignment.Stretch;
            review.HorizontalContentAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(review, 0);

            var confirm = ActionButton("✓ 一括確定", "CompactMenuBtn", "ConfirmBatchCommand");
            confirm.Padding = new Thickness(10, 6);
            ToolTip.SetTip(confirm, "このバッチ内の未確定証憑を一括で「確認済」にします");
            Grid.SetColumn(confirm, 2);

            var export = ActionButton("弥生出力", "CompactMenuBtn", "ExportBatchToYayoiCommand");
            export.Padding = new Thickness(10, 6);
            Grid.SetColumn(export, 4);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"),
                Margin = new Thickness(0, 2, 0, 0),
                Children = { review, confirm, export }
            };
        }

        // Commands live on the window's view model; the batch itself is passed as parameter.
        private static Button ActionButton(string content, string styleClass, string commandName)
        {
            var button = new Button { Content = content };
            button.Classes.Add(styleClass);
            // ElementName resolves the path from the element named RootWindow instead of from the
            // card, whose DataContext is the batch.
            button.Bind(Button.CommandProperty, new Binding("DataContext.BatchHistory." + commandName) { ElementName = "RootWindow" });
            // A Binding with no path yields the DataContext itself, which is the batch item, and
            // this is handed to the command as its parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// The binding goes through DynamicResourceExtension rather than a one-time lookup. The key
        /// is resolved through the target's resource scope, and later changes to that resource flow
        /// through. The target is returned so the call can be used inline, as Caption does.
        /// </summary>
        private static T WithResource<T>(T target, AvaloniaProperty property, string resourceKey) where T : AvaloniaObject
        {
            target.Bind(property, new DynamicResourceExtension(resourceKey));
            return target;
        }

        /// <summary>
        /// Static text whose foreground comes from a resource key; the key must not be null here.
        /// </summary>
        private static TextBlock Caption(string text, double fontSize, string foregroundKey)
        {
            return WithResource(new TextBlock { Text = text, FontSize = fontSize }, TextBlock.ForegroundProperty, foregroundKey);
        }

        /// <summary>
        /// Text is bound to a path on the DataContext with an optional StringFormat. A null
        /// foregroundKey sets no foreground, which leaves it to the caller or to inheritance.
        /// </summary>
        private static TextBlock BoundText(string path, double fontSize, string? foregroundKey, string? stringFormat = null)
        {
            var block = new TextBlock { FontSize = fontSize };
            block.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = stringFormat });
            if (foregroundKey != null)
                WithResource(block, TextBlock.ForegroundProperty, foregroundKey);
            return block;
        }
    }
}
