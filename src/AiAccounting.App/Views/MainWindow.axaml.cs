/*
 * Code-behind for the main window that turns window-wide keyboard, pointer and drag-and-drop input
 * into calls on the MainWindowViewModel held in DataContext, and gives that view model file
 * pickers and clipboard access. Receipt files from the picker or a drop are expanded into a list
 * of file names with stream openers, where ZIP entries become in-memory items, and passed to
 * Workspace.ImportReceiptBatchAsync. Header fields enter edit mode on double-tap and leave it on
 * Enter, Escape, lost focus or a press outside their own text box. Each change of DataContext
 * rewires the workspace's CSV save prompt and its annotation event. Handlers that need the view
 * model return early when DataContext is anything else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AiAccounting.App.ViewModels;
using AiAccounting.App.Services;
using AiAccounting.Core.Domain;
using AiAccounting.Licensing;

namespace AiAccounting.App.Views;

public partial class MainWindow : Window
{
    private bool _isPanningPreview = false;
    private Point _panStartPoint;
    private double _panStartOffsetX = 0;
    private double _panStartOffsetY = 0;
    
    private bool _isDrawingAnnotation = false;
    private Point _drawStartCanvasPoint;
    private Avalonia.Controls.Shapes.Shape? _livePreviewShape;
    private List<AnnotationPointDto> _livePenPoints = new();

    public MainWindow()
    {
        // Loads the XAML first, so the named header text boxes that later handlers compare against
        // exist before any input arrives.
        InitializeComponent();
        
        // Listen for global keyboard shortcuts anywhere inside this window
        this.AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // Listen for global pointer interactions to commit header fields when clicking away
        this.AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

        // Register window drag-and-drop events
        this.AddHandler(DragDrop.DragOverEvent, OnReceiptDropZoneDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Unlike the key and pointer handlers, the drag handlers are added without
        // handledEventsToo, so a child that marks a drag event handled keeps it from reaching
        // them.
        this.AddHandler(DragDrop.DropEvent, OnReceiptDropZoneDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (this.DataContext is MainWindowViewModel vm)
        {
            // Lets the workspace ask the window for a save path; the delegate is replaced on every
            // DataContext change.
            vm.Workspace.PromptSaveCsvFilePathAsync = PromptSaveCsvFileAsync;
            // Removing before adding keeps RenderAnnotationsOnCanvas attached only once when the
            // same view model is assigned again.
            vm.Workspace.AnnotationsChanged -= RenderAnnotationsOnCanvas;
            vm.Workspace.AnnotationsChanged += RenderAnnotationsOnCanvas;
            // Draws right away so annotations that already exist appear without waiting for a
            // change event.
            RenderAnnotationsOnCanvas();
        }
    }

    /// <summary>
    /// Returns the chosen local file path, or null when the user cancels. The start folder is
    /// "Downloads" under the user profile, falling back to MyDocuments when that folder does not
    /// exist.
    /// </summary>
    private async Task<string?> PromptSaveCsvFileAsync(string suggestedFileName, string formatTitle)
    {
        string downloadsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(downloadsPath))
        {
            downloadsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        }

        // Yields null when the path cannot be resolved, in which case the picker gets no suggested
        // start folder.
        var suggestedFolder = await StorageProvider.TryGetFolderFromPathAsync(downloadsPath);

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = $"{formatTitle} ファイルを保存",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "csv",
            SuggestedStartLocation = suggestedFolder,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV ファイル (*.csv)")
                {
                    Patterns = new[] { "*.csv" }
                }
            }
        });

        // TryGetLocalPath gives null for a picked item that has no file-system path, so callers
        // see that the same way as a cancel.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Checks run in a fixed order: Ctrl or Meta shortcuts, then Escape for the client switcher,
    /// then inline memo editing, and only then workspace keys. Because the handler is added with
    /// handledEventsToo, it also runs after a text box has already consumed the key.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        // Meta counts as Ctrl, so each Ctrl shortcut also works with the Command key.
        bool isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        // Quick workspace navigation shortcuts (works anywhere, including header text boxes)
        if (isCtrl)
        {
            // Digit keys map to tabs by name; for example Ctrl+3 navigates to "RULES". Ctrl+7 and
            // Ctrl+D both open "DASHBOARD".
            switch (e.Key)
            {
                case Key.D1:
                    vm.NavigateTo("WORKSPACE");
                    e.Handled = true;
                    return;

                case Key.D2:
                    vm.NavigateTo("COA");
                    e.Handled = true;
                    return;

                case Key.D3:
                    vm.NavigateTo("RULES");
                    e.Handled = true;
                    return;

                case Key.D4:
                    vm.NavigateTo("CLIENT_YAYOI");
                    e.Handled = true;
                    return;

                case Key.D5:
                    vm.NavigateTo("SYS_MODELS");
                    e.Handled = true;
                    return;

                case Key.D6:
                    vm.NavigateTo("LICENSING");
                    e.Handled = true;
                    return;

                case Key.D7:
                case Key.D:
                    vm.NavigateTo("DASHBOARD");
                    e.Handled = true;
                    return;

                case Key.K:
                    vm.ToggleClientSwitcher();
                    e.Handled = true;
                    return;

                case Key.O:
                    // Reuses the upload button handler with fresh arguments. That handler is async
                    // void, so the key handler returns before the picker closes.
                    OnUploadReceiptFilesClick(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
            }
        }

        // Client Switcher overlay keyboard operations
        if (e.Key == Key.Escape && vm.IsClientSwitcherOpen)
        {
            // This check comes before the memo check, so Escape with the switcher open closes the
            // switcher and never cancels a memo edit.
            vm.CloseClientSwitcher();
            e.Handled = true;
            return;
        }

        // Dashboard inline memo editing keyboard operations
        if (e.Source is StyledElement src && src.DataContext is BatchStatRowViewModel batchRow && batchRow.IsEditingMemo)
        {
            // A memo edit is found through the DataContext of the element that raised the key,
            // which must be a BatchStatRowViewModel that is currently editing. Enter saves the
            // memo and Escape discards the edit.
            if (e.Key == Key.Enter)
            {
                batchRow.SaveMemo();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Escape)
            {
                batchRow.CancelEditMemo();
                e.Handled = true;
                return;
            }
        }

        // Only process inner workspace keyboard shortcuts when Workspace tab is active and Switcher is closed
        if (vm.SelectedTabIndex != 0 || vm.IsClientSwitcherOpen) return;

        // Receipt navigation (PageUp / PageDown)
        if (e.Key == Key.PageUp)
        {
            // Reached only when tab index 0 is selected and the switcher is closed; PageUp and
            // PageDown step through receipts.
            vm.Workspace.PreviousReceipt();
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.PageDown)
        {
            vm.Workspace.NextReceipt();
            e.Handled = true;
            return;
        }

        // General shortcuts mapping fallback
        if (!isCtrl && e.Key == Key.Enter && e.Source is TextBox)
        {
            // A plain Enter inside any TextBox is left unhandled so the box keeps it instead of
            // passing it to the dispatcher.
            return;
        }

        // The rest go to the dispatcher as the key's name with the Ctrl flag and two save
        // callbacks: the first returns the save task and the second starts the save and discards
        // the task. The key is marked handled only when the dispatcher returns true.
        if (KeyboardShortcutDispatcher.TryHandleWorkspaceKey(e.Key.ToString(), isCtrl, () => vm.Workspace.SaveCurrentEntryAsync(), () => _ = vm.Workspace.SaveCurrentEntryAsync()))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The license gate comes first, and navigation happens before the picker opens, so a refused
    /// license leaves the current tab unchanged.
    /// </summary>
    private async void OnUploadReceiptFilesClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        if (!vm.EnsureLicenseActivated("証憑アップロード・AI認識"))
            return;

        vm.NavigateTo("WORKSPACE");

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择需要 AI 识别的领收书/请求书图片、PDF 或 ZIP 压缩包（支持多选）",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("証憑画像・PDF・ZIP (*.png, *.jpg, *.jpeg, *.webp, *.bmp, *.pdf, *.zip)")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.pdf", "*.zip" }
                },
                FilePickerFileTypes.All
            }
        });

        // Cancelling the picker yields an empty list, which ends here without importing.
        if (files.Count == 0) return;

        // ZIP archives are unpacked here, and the import receives only the flattened item list.
        var batchItems = await ExpandStorageFilesIncludingZipsAsync(files);
        await vm.Workspace.ImportReceiptBatchAsync(batchItems, null, null, false);
    }

    /// <summary>
    /// Builds one item per receipt, each pairing a display name with an opener. Plain files are
    /// opened lazily when the importer calls the opener. ZIP entries are read fully now, because
    /// the archive is disposed before this method returns. Each entry's opener builds a new
    /// MemoryStream over the same bytes, so it can be called more than once.
    /// </summary>
    private static async Task<List<(Func<Task<Stream>> OpenStream, string FileName)>> ExpandStorageFilesIncludingZipsAsync(IReadOnlyList<IStorageFile> files)
    {
        var batchItems = new List<(Func<Task<Stream>> OpenStream, string FileName)>();
        foreach (var f in files)
        {
            if (f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Remembers where this archive's items begin so that a failure can remove only
                // them; for example, with 3 earlier items and 2 entries added before an error,
                // RemoveRange(3, 2) runs.
                int zipFirstItem = batchItems.Count;
                try
                {
                    await using var zipStream = await f.OpenReadAsync();
                    using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false);
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries in a ZipArchive have an empty Name and are skipped
                        // here.
                        if (string.IsNullOrWhiteSpace(entry.Name)) continue;
                        if (entry.Name.StartsWith('.')) continue; // Skip hidden/dot files

                        // Lower-casing makes the check case-insensitive, so "SCAN.PDF" is
                        // accepted. Other types, including nested ZIPs, are dropped without
                        // notice.
                        var ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                        if (ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".pdf")
                        {
                            await using var entryStream = entry.Open();
                            using var ms = new MemoryStream();
                            await entryStream.CopyToAsync(ms);
                            // The bytes and name are copied into locals declared inside the loop,
                            // so each lambda captures its own entry.
                            var entryBytes = ms.ToArray();
                            var entryName = entry.Name;
                            batchItems.Add((() => Task.FromResult<Stream>(new MemoryStream(entryBytes)), entryName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A damaged archive drops the entries read so far and becomes one item whose
                    // opener throws, so the import counts it as a failed file.
                    batchItems.RemoveRange(zipFirstItem, batchItems.Count - zipFirstItem);
                    batchItems.Add((() => Task.FromException<Stream>(ex), f.Name));
                }
            }
            else
            {
                // Non-ZIP files get no extension check, so anything picked through the "All"
                // filter or dropped is passed on as is.
                batchItems.Add((() => f.OpenReadAsync(), f.Name));
            }
        }
        return batchItems;
    }

    /// <summary>
    /// Accepts one file, and .txt files are allowed as CSV. The stream stays open until the import
    /// finishes and is disposed after it.
    /// </summary>
    private async void OnImportCoaCsvClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "インポートする勘定科目 CSV ファイルを選択",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("CSV ファイル (*.csv)")
                {
                    Patterns = new[] { "*.csv", "*.txt" }
                },
                FilePickerFileTypes.All
            }
        });

        if (files.Count == 0) return;

        await using var stream = await files[0].OpenReadAsync();
        await vm.ChartOfAccounts.ImportAccountsFromCsvStreamAsync(stream);
    }

    /// <summary>
    /// The tax-class column is identified by its header text, so renaming that header in the XAML
    /// would silently skip OnLineTaxClassChanged. The balance is recalculated after every cell
    /// edit, whatever the column.
    /// </summary>
    private void OnJournalGridCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        if (this.DataContext is MainWindowViewModel vm)
        {
            // A tax-class edit may pick a transition class, which turns the header non-qualified.
            if (e.Column.Header as string == "税区分" && e.Row.DataContext is JournalLine line)
            {
                vm.Workspace.OnLineTaxClassChanged(line, line.TaxClass);
            }
            vm.Workspace.RecalculateCurrentEntryBalance();
        }
    }

    /// <summary>
    /// The control's Tag names the header field. An unknown Tag leaves targetBox null and the tap
    /// unhandled, and nothing changes while the receipt is locked after export.
    /// </summary>
    private void OnHeaderFieldDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;
        if (vm.Workspace.IsCurrentReceiptExportedLocked)
            return; // readonly when locked

        if (sender is Control control && control.Tag is string fieldName)
        {
            TextBox? targetBox = null;
            switch (fieldName)
            {
                case "TransactionDate":
                    vm.Workspace.IsEditingTransactionDate = true;
                    targetBox = HeaderDateTextBox;
                    break;
                case "VendorName":
                    vm.Workspace.IsEditingVendorName = true;
                    targetBox = HeaderVendorTextBox;
                    break;
                case "InvoiceNumber":
                    vm.Workspace.IsEditingInvoiceNumber = true;
                    targetBox = HeaderInvoiceTextBox;
                    break;
                case "Summary":
                    vm.Workspace.IsEditingSummaryField = true;
                    targetBox = HeaderSummaryTextBox;
                    break;
            }

            if (targetBox != null)
            {
                e.Handled = true;
                // Focus and select-all are posted to the dispatcher rather than run inside the
                // tap, so they happen after the edit flag change has been processed.
                Dispatcher.UIThread.Post(() =>
                {
                    targetBox.Focus();
                    targetBox.SelectAll();
                }, DispatcherPriority.Input);
            }
        }
    }

    /// <summary>
    /// Clears only the edit flag of the field named by the sender's Tag; any other Tag does
    /// nothing.
    /// </summary>
    private void OnHeaderFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        if (sender is Control control && control.Tag is string fieldName)
        {
            switch (fieldName)
            {
                case "TransactionDate":
                    vm.Workspace.IsEditingTransactionDate = false;
                    break;
                case "VendorName":
                    vm.Workspace.IsEditingVendorName = false;
                    break;
                case "InvoiceNumber":
                    vm.Workspace.IsEditingInvoiceNumber = false;
                    break;
                case "Summary":
                    vm.Workspace.IsEditingSummaryField = false;
                    break;
            }
        }
    }

    private void OnHeaderFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        // Enter and Escape are treated the same: both just clear the edit flag. The key is marked
        // handled only when the sender carries a string Tag.
        if (e.Key == Key.Enter || e.Key == Key.Escape)
        {
            if (sender is Control control && control.Tag is string fieldName)
            {
                switch (fieldName)
                {
                    case "TransactionDate":
                        vm.Workspace.IsEditingTransactionDate = false;
                        break;
                    case "VendorName":
                        vm.Workspace.IsEditingVendorName = false;
                        break;
                    case "InvoiceNumber":
                        vm.Workspace.IsEditingInvoiceNumber = false;
                        break;
                    case "Summary":
                        vm.Workspace.IsEditingSummaryField = false;
                        break;
                }
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Added as a tunnel handler with handledEventsToo, so it sees every press before child
    /// controls can handle it.
    /// </summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        var ws = vm.Workspace;
        // Returns early so the visual-tree walks below run only while some header field is being
        // edited.
        if (!ws.IsEditingTransactionDate && !ws.IsEditingVendorName && !ws.IsEditingInvoiceNumber && !ws.IsEditingSummaryField)
            return;

        var clickedSource = e.Source as Visual;

        // Each field is checked on its own. For example, while the vendor name is being edited, a
        // press inside HeaderVendorTextBox keeps editing on, and a press on the journal grid turns
        // it off.
        if (ws.IsEditingTransactionDate && !IsDescendantOf(clickedSource, HeaderDateTextBox))
            ws.IsEditingTransactionDate = false;
            
        if (ws.IsEditingVendorName && !IsDescendantOf(clickedSource, HeaderVendorTextBox))
            ws.IsEditingVendorName = false;
            
        if (ws.IsEditingInvoiceNumber && !IsDescendantOf(clickedSource, HeaderInvoiceTextBox))
            ws.IsEditingInvoiceNumber = false;
            
        if (ws.IsEditingSummaryField && !IsDescendantOf(clickedSource, HeaderSummaryTextBox))
            ws.IsEditingSummaryField = false;
    }

    /// <summary>
    /// Walks up the visual parents starting from the node itself, so a node equal to the target
    /// counts as a descendant. A null on either side gives false.
    /// </summary>
    private static bool IsDescendantOf(Visual? node, Visual? targetAncestor)
    {
        if (node == null || targetAncestor == null) return false;
        Visual? current = node;
        while (current != null)
        {
            if (current == targetAncestor)
                return true;
            current = current.GetVisualParent();
        }
        return false;
    }

    private void OnReceiptDropZoneDragOver(object? sender, DragEventArgs e)
    {
        // The Copy effect is set only for file drags; other drags keep their default effect and
        // stay unhandled.
        if (e.Data.Contains(DataFormats.Files))
        {
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private async void OnReceiptDropZoneDrop(object? sender, DragEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;
        if (!e.Data.Contains(DataFormats.Files)) return;

        if (!vm.EnsureLicenseActivated("証憑アップロード・AI認識"))
            return;

        // GetFiles can return null, and OfType drops folders, so a drop that contains only folders
        // imports nothing.
        var droppedItems = e.Data.GetFiles();
        if (droppedItems == null) return;

        var files = droppedItems.OfType<IStorageFile>().ToList();
        if (files.Count == 0) return;

        // Here navigation comes after the license check and after at least one file is found, so a
        // drop of folders only leaves the tab unchanged.
        vm.NavigateTo("WORKSPACE");
        var batchItems = await ExpandStorageFilesIncludingZipsAsync(files);
        await vm.Workspace.ImportReceiptBatchAsync(batchItems, null, null, false);
    }

    private async void OnCopyClientMachineCodeClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;
        // Without a clipboard the method returns before copying, and the status text is left
        // unchanged.
        if (this.Clipboard == null) return;
        
        await this.Clipboard.SetTextAsync(vm.Licensing.CurrentMachineCode);
        vm.Licensing.ValidationStatusText = $"✓ 已复制本机机器码 [{vm.Licensing.CurrentMachineCode}]，请发送给管理员签发授权。";
    }

    private async void OnExportActivationRequestClick(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainWindowViewModel vm) return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "导出本机硬件激活申请文件 (.req)",
            SuggestedFileName = $"ActivationRequest_{vm.Licensing.CurrentMachineCode}.req",
            DefaultExtension = "req",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("客户机器激活申请 (.req)")
                {
                    Patterns = new[] { "*.req", "*.json" }
                }
            }
        });

        // A cancelled picker gives null, and then nothing is written.
        if (file != null)
        {
            var reqJson = vm.Licensing.ExportMachineActivationRequestJson();
            await using var stream = await file.OpenWriteAsync();
            // The writer is disposed before the stream at the end of this block, which flushes the
            // JSON into the file.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(reqJson);
            vm.Licensing.ValidationStatusText = $"✓ 已导出本机激活申请文件: {file.Name}，请发送给管理员导入发号器。";
        }
    }
}
