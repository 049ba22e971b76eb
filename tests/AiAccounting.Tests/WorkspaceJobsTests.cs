/*
 * Drives workspace and dashboard jobs through the real view models, and for some steps through a
 * headless MainWindow, on a host started on a fresh data folder. Most tests begin with
 * StartWithReceiptsAsync, which opens the licence gate and imports three small text receipts as
 * one batch. Results are checked on view-model state and through Fresh, which reads the database
 * through a new scope, so values held only in tracked objects do not count. File-backed stores for
 * batches, annotations, the audit log and export jobs are read back directly to show that each
 * change was saved.
 */
using System.Text;
using AiAccounting.App.Services;
using AiAccounting.App.ViewModels;
using AiAccounting.App.Views;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using AiAccounting.Data.Database;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// Workspace (tab 0) and dashboard (tab 6) jobs J4–J23 through the view models as the program joins
/// them. Gated jobs start behind the licence gate: the injected Workspace.CheckLicenseGate delegate
/// is replaced inside the test only; one test shows the real gate blocks them.
/// </summary>
public class WorkspaceJobsTests
{
    /// <summary>
    /// These three text receipts are read by the local engine. Only Abc carries a T-number, and
    /// Taxi writes its total with 円 rather than a ¥ sign.
    /// </summary>
    private const string Seven = "セブンイレブン 新宿店\n2025年05月12日\nコピー用紙 ¥1,100\n合計 ¥1,100";
    private const string Taxi = "タクシー東京\n2025/05/13\n乗車料金\n合計 2,200円";
    private const string Abc = "ABC商事\n2025/05/14\n登録番号 T7123456789012\n事務用品\n合計 ¥3,300";

    /// <summary>
    /// Returns an opener that builds a new stream over the same bytes on each call, paired with the
    /// file name that the import records.
    /// </summary>
    internal static (Func<Task<Stream>> Open, string FileName) Text(string name, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        return (() => Task.FromResult<Stream>(new MemoryStream(bytes)), name);
    }

    /// <summary>Reads the database through a context of its own, not the one the view models track.</summary>
    private static ReceiptProcessingService Fresh(TestAppHost host) =>
        host.Services.CreateScope().ServiceProvider.GetRequiredService<ReceiptProcessingService>();

    /// <summary>Starts the program behind the gate and uploads the three text receipts (J4 entry).</summary>
    private static async Task<(TestAppHost Host, WorkspaceViewModel Ws)> StartWithReceiptsAsync()
    {
        var host = await TestAppHost.StartAsync();
        var ws = host.Main.Workspace;
        // The gate delegate is replaced on this view model only; the unactivated-licence test
        // below runs with the real gate.
        ws.CheckLicenseGate = _ => true;
        // All three files go in one call, so they form a single batch.
        await ws.ImportReceiptBatchAsync([Text("seven.txt", Seven), Text("taxi.txt", Taxi), Text("abc.txt", Abc)]);
        return (host, ws);
    }

    [AvaloniaFact]
    public async Task UnactivatedLicenceBlocksUploadHotFolderAndExport()
    {
        var host = await TestAppHost.StartAsync();
        var main = host.Main;
        Assert.False(main.Licensing.IsActivated);

        // With the gate closed, the import creates no batch, and the main view model switches to
        // tab 5.
        await main.Workspace.ImportReceiptBatchAsync([Text("seven.txt", Seven)]);
        Assert.Empty(main.Workspace.Batches);
        Assert.Equal(5, main.SelectedTabIndex); // sent to LICENSING
        // The export returns an empty path instead of writing a file.
        Assert.Equal(string.Empty, await main.Workspace.ExportReportAsync("YAYOI"));

        var hot = Path.Combine(host.DataFolder, "hot");
        Directory.CreateDirectory(hot);
        var pending = Path.Combine(hot, "seven.txt");
        File.WriteAllText(pending, Seven);
        main.SystemSettings.HotFolderScannerPath = hot;
        // The hot-folder scan also stops at the gate: the file stays where it is, no batch is
        // stored, and no receipt reaches the database.
        await main.SystemSettings.ScanHotFolderNowCommand.ExecuteAsync(null);
        Assert.True(File.Exists(pending));
        Assert.Empty(UploadBatchStore.LoadAll());
        Assert.Empty(await host.Services.GetRequiredService<ReceiptProcessingService>().GetReceiptsAsync(main.SelectedClient!.Id));
    }

    [AvaloniaFact]
    public async Task J4_UploadCreatesBatchReceiptsAndEncryptedAttachments()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;

        var batch = Assert.Single(ws.Batches);
        Assert.StartsWith("B-", batch.BatchNo);
        // All three files are read but none is confirmed, so each counts as needing review and the
        // batch status is NEEDS_REVIEW.
        Assert.Equal((3, 3, 0, "NEEDS_REVIEW"), (batch.TotalFiles, batch.NeedsReviewCount, batch.FailedCount, batch.StatusCode));
        Assert.Equal((3, 3, 0), (ws.BatchTotalCount, ws.BatchSuccessCount, ws.BatchFailedCount));
        var stored = Assert.Single(UploadBatchStore.LoadAll());
        // The stored batch lists the same receipt ids in the same order as the view model's batch.
        Assert.Equal(batch.ReceiptIds, stored.ReceiptIds);

        var saved = await Fresh(host).GetReceiptsAsync(clientId);
        Assert.Equal(3, saved.Count);
        var taxi = saved.Single(r => r.OriginalFileName == "taxi.txt");
        Assert.Equal(("タクシー東京", 2200m), (taxi.VendorName, taxi.TotalAmount));
        // The attachment is kept on disk as an .enc file, while LoadReceiptAttachmentBytesAsync
        // returns the original text.
        Assert.EndsWith(".enc", taxi.FilePath);
        Assert.Equal(Taxi, Encoding.UTF8.GetString((await Fresh(host).LoadReceiptAttachmentBytesAsync(taxi))!));
        // Each imported receipt gets exactly one journal entry, linked by ReceiptId.
        Assert.Single(await Fresh(host).GetJournalEntriesAsync(clientId), e => e.ReceiptId == taxi.Id);

        ws.DismissBatchBannerCommand.Execute(null);
        Assert.False(ws.HasBatchSummary);

        // A failing file is counted, and cancelling after the first file stops the batch.
        await ws.ImportReceiptBatchAsync(
            [Text("ok.txt", Seven), (() => throw new IOException("unreadable"), "bad.png"), Text("late.txt", Taxi)],
            onFileProcessed: (i, ok) => { if (!ok) ws.CancelBatchImportCommand.Execute(null); });
        // The newest batch comes first in Batches.
        var second = ws.Batches[0];
        // The opener for bad.png throws, so the callback sees a failure and cancels the batch.
        // late.txt is never read, which leaves one success, one failure and a CANCELLED batch.
        Assert.Equal(("CANCELLED", 1, 1), (second.StatusCode, ws.BatchSuccessCount, ws.BatchFailedCount));
        // Only ok.txt added a receipt: 3 + 1 = 4.
        Assert.Equal(4, (await Fresh(host).GetReceiptsAsync(clientId)).Count);
        Assert.Equal(2, UploadBatchStore.LoadAll().Count);
    }

    [AvaloniaFact]
    public async Task J5_HotFolderImportRoutesByClientSubfolderAndArchives()
    {
        var host = await TestAppHost.StartAsync();
        var main = host.Main;
        var ws = main.Workspace;
        ws.CheckLicenseGate = _ => true;
        var rps = host.Services.GetRequiredService<ReceiptProcessingService>();
        // This second client has a locked period, which is used below to make one of its files
        // fail.
        var other = await rps.CreateClientAsync(new ClientCompany { Id = Guid.NewGuid(), CompanyCode = "CLT900", Name = "テスト商店", LockedPeriodsCsv = "2025-05" });
        main.Clients.Add(other);

        var hot = Path.Combine(host.DataFolder, "hot");
        // One subfolder is created per client, named through SanitizeClientFolderName; the loop
        // below maps folder names back to clients the same way.
        HotFolderMonitorService.EnsureClientSubfolders(hot, main.Clients.Select(c => c.Name));
        var activeDir = Path.Combine(hot, HotFolderMonitorService.SanitizeClientFolderName(main.SelectedClient!.Name));
        var otherDir = Path.Combine(hot, HotFolderMonitorService.SanitizeClientFolderName(other.Name));
        File.WriteAllText(Path.Combine(activeDir, "seven.txt"), Seven);
        File.WriteAllText(Path.Combine(otherDir, "taxi.txt"), Taxi); // May 2025 is locked for this client
        File.WriteAllText(Path.Combine(otherDir, "note.txt"), "文具店\n2025/06/02\n合計 ¥550");

        // As MainWindowViewModel.ProcessPendingHotFolderFilesAsync joins it, behind its licence check.
        foreach (var group in HotFolderMonitorService.GetPendingFilesWithClientRoute(hot).GroupBy(f => f.ClientName))
        {
            // The group key is a sanitised folder name, so each client name is sanitised before it
            // is compared with the key.
            var client = main.Clients.First(c => HotFolderMonitorService.SanitizeClientFolderName(c.Name) == group.Key);
            var files = group.Select(f => f.FilePath).ToList();
            // The callback archives each file by its index in files: into Processed on success, or
            // into Error on failure.
            await ws.ImportHotFolderBatchForClientAsync(client,
                files.Select(f => ((Func<Task<Stream>>)(() => Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(f)))), Path.GetFileName(f))).ToList(),
                (i, ok) => { if (ok) HotFolderMonitorService.ArchiveProcessedFile(files[i], hot); else HotFolderMonitorService.ArchiveErrorFile(files[i], hot); });
        }

        // Archived files go under a subfolder named for the local date in yyyy-MM-dd form.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.True(File.Exists(Path.Combine(activeDir, "Processed", today, "seven.txt")));
        Assert.True(File.Exists(Path.Combine(otherDir, "Processed", today, "note.txt")));
        // taxi.txt fails because its date falls in the other client's locked period. It is moved
        // to Error rather than left pending, so no pending files remain.
        Assert.True(File.Exists(Path.Combine(otherDir, "Error", today, "taxi.txt")));
        Assert.Empty(HotFolderMonitorService.GetPendingFilesWithClientRoute(hot));

        // ws.Batches and ws.Receipts hold only the active client's single file; the other client's
        // batch is found in the store.
        Assert.StartsWith("HF-", Assert.Single(ws.Batches).BatchNo);
        Assert.Single(ws.Receipts);
        var otherBatch = Assert.Single(UploadBatchStore.LoadAll(), b => b.ClientId == other.Id);
        // The other client's batch holds two files: one receipt needing review and one failure.
        Assert.Equal(("NEEDS_REVIEW", 2, 1, 1), (otherBatch.Status, otherBatch.TotalFiles, otherBatch.NeedsReviewCount, otherBatch.FailedCount));
        Assert.Equal("文具店", Assert.Single(await Fresh(host).GetReceiptsAsync(other.Id)).VendorName);
    }

    [AvaloniaFact]
    public async Task J6_J7_J8_BrowseSearchZoomAndAnnotateInTheWindow()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var window = new MainWindow { DataContext = host.Main };
        window.Show();

        // J6: navigation, filters, preview and AI reasoning
        ws.FirstReceiptCommand.Execute(null);
        // The position label counts from 1, and at the first receipt only Next is possible.
        Assert.Equal(("1 / 3 件", false, true), (ws.ReceiptPositionLabel, ws.CanGoPreviousReceipt, ws.CanGoNextReceipt));
        ws.NextReceiptCommand.Execute(null);
        Assert.Equal("taxi.txt", ws.SelectedReceipt!.OriginalFileName);
        ws.LastReceiptCommand.Execute(null);
        ws.PreviousReceiptCommand.Execute(null);
        Assert.Equal("2 / 3 件", ws.ReceiptPositionLabel);
        Assert.True(ws.HasPreviewImage);
        Assert.NotEmpty(ws.ThoughtSteps);
        ws.ToggleThoughtChainCommand.Execute(null);
        ws.ToggleReceiptListDrawerCommand.Execute(null);
        Assert.True(ws.IsThoughtChainOpen && ws.IsReceiptListDrawerOpen);

        ws.SearchVendorKeyword = "タクシー";
        ws.ApplyReceiptSearchFilterCommand.Execute(null);
        Assert.Equal("taxi.txt", Assert.Single(ws.Receipts).OriginalFileName);
        ws.ClearReceiptSearchFilterCommand.Execute(null);
        // With the amount filter alone, the 2200 and 3300 totals pass a minimum of 2000, and the
        // 1100 receipt does not.
        ws.SearchAmountMin = "2000";
        ws.ApplyReceiptSearchFilterCommand.Execute(null);
        Assert.Equal(2, ws.Receipts.Count);
        // No receipt has been confirmed yet, so CONFIRMED empties the list; after clearing,
        // NEEDS_REVIEW shows all three.
        ws.SetReceiptStatusFilterCommand.Execute("CONFIRMED");
        Assert.Empty(ws.Receipts);
        ws.ClearReceiptSearchFilterCommand.Execute(null);
        ws.SetReceiptStatusFilterCommand.Execute("NEEDS_REVIEW");
        Assert.Equal(3, ws.Receipts.Count);

        // J7: zoom, rotate and pan reach the image transform
        var scale = window.GetVisualDescendants().OfType<Viewbox>().Select(v => v.RenderTransform).OfType<TransformGroup>().Single().Children;
        ws.ZoomInCommand.Execute(null);
        ws.ZoomInCommand.Execute(null);
        ws.RotateImageCommand.Execute(null);
        // Two zoom-ins from 100% reach 1.5, and one rotation turns the image by 90 degrees.
        Assert.Equal(("150%", 1.5, 90.0), (ws.ZoomPercentBadge, ((ScaleTransform)scale[0]).ScaleX, ((RotateTransform)scale[1]).Angle));
        ws.ResetImageViewCommand.Execute(null);
        Assert.Equal((1.0, 0), (ws.ZoomLevel, ws.RotationAngle));
        var viewport = window.FindControl<Border>("ReceiptPreviewViewport")!;
        // This is the centre of the preview viewport in window coordinates, reused for the pointer
        // input below.
        var centre = viewport.TranslatePoint(new Point(viewport.Bounds.Width / 2, viewport.Bounds.Height / 2), window)!.Value;
        // A single wheel notch over the viewport zooms from 1.0 to 1.15.
        window.MouseWheel(centre, new Vector(0, 1));
        Assert.Equal(1.15, ws.ZoomLevel);
        ws.ResetImageViewCommand.Execute(null);

        // J8: draw a rectangle with the pointer on the preview, add a note, undo, clear
        ws.FirstReceiptCommand.Execute(null);
        var receiptId = ws.SelectedReceipt!.Id;
        ws.SelectAnnotationToolCommand.Execute("RECT");
        ws.SelectAnnotationColorCommand.Execute("#3B82F6");
        // Pressing, dragging 40 by 30 pixels and releasing with the RECT tool draws one rectangle
        // annotation in the chosen colour.
        window.MouseDown(centre, MouseButton.Left);
        window.MouseMove(centre + new Point(40, 30));
        window.MouseUp(centre + new Point(40, 30), MouseButton.Left);
        ws.ApplyQuickNotePresetCommand.Execute("金額相違");
        // The TEXT annotation is added through the view model directly, carrying the preset note
        // text.
        ws.AddAnnotation(new ReceiptAnnotationItem { ToolType = "TEXT", ColorHex = ws.ActiveAnnotationColor, X = 5, Y = 5, Text = ws.AnnotationNoteText });
        Assert.Equal(new[] { "RECT", "TEXT" }, ReceiptAnnotationStore.LoadForReceipt(receiptId).Select(a => a.ToolType));
        Assert.Equal("#3B82F6", ReceiptAnnotationStore.LoadForReceipt(receiptId)[0].ColorHex);
        // Each annotation becomes one child of the AnnotationCanvas.
        Assert.Equal(2, window.FindControl<Canvas>("AnnotationCanvas")!.Children.Count);
        ws.UndoAnnotationCommand.Execute(null);
        // Moving away and back reloads the receipt, and the badge then counts the one annotation
        // left after the undo.
        ws.NextReceiptCommand.Execute(null);
        ws.PreviousReceiptCommand.Execute(null);
        Assert.Equal("注釈 1 件", ws.AnnotationCountBadge);
        // Hiding annotations empties the canvas; clearing then removes them from the store as
        // well.
        ws.ShowAnnotations = false;
        Assert.Empty(window.FindControl<Canvas>("AnnotationCanvas")!.Children);
        ws.ClearAnnotationsCommand.Execute(null);
        Assert.Empty(ReceiptAnnotationStore.LoadForReceipt(receiptId));
        window.Close();

        // Reopening the client shows the newest receipt with its own entry; a receipt without an
        // entry (as an older database may hold) leaves no entry selected for the header edits.
        var client = host.Main.SelectedClient!;
        // After a reload, the selected receipt's own entry is selected with it.
        await ws.LoadClientWorkspaceAsync(client);
        Assert.Equal(ws.SelectedReceipt!.Id, ws.SelectedEntry!.ReceiptId);
        // This receipt is saved straight to the database with no journal entry.
        var bare = new Receipt { ClientId = client.Id, OriginalFileName = "scan.txt", VendorName = "文具店", TransactionDate = new DateTime(2025, 5, 1), TotalAmount = 550m };
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AccountingDbContext>();
            db.Receipts.Add(bare);
            await db.SaveChangesAsync();
        }
        await ws.LoadClientWorkspaceAsync(client);
        // Selecting it must leave SelectedEntry null rather than keep the previous receipt's
        // entry.
        ws.SelectedReceipt = ws.Receipts.Single(r => r.Id == bare.Id);
        Assert.Null(ws.SelectedEntry);
    }

    [AvaloniaFact]
    public async Task J9_To_J13_EditHeaderAndLinesSaveDraftThenConfirmAndNext()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;
        ws.LastReceiptCommand.Execute(null); // abc.txt
        var receipt = ws.SelectedReceipt!;
        Assert.Equal("abc.txt", receipt.OriginalFileName);

        // J9: a double click on the vendor opens its TextBox; typing and Enter write it through
        var window = new MainWindow { DataContext = host.Main };
        window.Show();
        // The vendor TextBlock is found by its Tag.
        var vendor = window.GetVisualDescendants().OfType<TextBlock>().Single(t => "VendorName".Equals(t.Tag));
        var at = vendor.TranslatePoint(new Point(10, vendor.Bounds.Height / 2), window)!.Value;
        // Two press-and-release pairs at the same point make a double click, which puts the vendor
        // into edit mode.
        for (int click = 0; click < 2; click++) { window.MouseDown(at, MouseButton.Left); window.MouseUp(at, MouseButton.Left); }
        Assert.True(ws.IsEditingVendorName);
        // Pending UI jobs are run so that the editing TextBox is in place before the text is
        // typed.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("ABC商事 本店");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.False(ws.IsEditingVendorName);
        window.Close();
        ws.EditingTransactionDateText = "2025-05-20";
        // A description cleared in the grid is filled from the summary as it is typed, and the
        // assertion below shows that the last keystroke's text is the one kept.
        ws.ActiveLines[0].Description = ""; // cleared in the grid
        foreach (var typed in new[] { "事", "事務", "事務用品", "事務用品 購入" }) ws.EditingSummary = typed; // key by key
        ws.ApplyRevisionReasonPresetCommand.Execute("金額の訂正");
        Assert.Equal(("ABC商事 本店", new DateTime(2025, 5, 20), "金額の訂正"), (receipt.VendorName, ws.SelectedEntry!.Date, receipt.RevisionReason));
        Assert.Equal("事務用品 購入", ws.ActiveLines[0].Description);
        // Marking the invoice as not qualified turns the debit line's tax class into a
        // transitional 区分80% class for this entry's date.
        ws.ToggleQualifiedInvoiceCommand.Execute(false);
        Assert.False(ws.SelectedEntry.IsQualifiedInvoice);
        Assert.EndsWith("区分80%", ws.ActiveLines.First(l => l.Side == "DEBIT").TaxClass);

        // J10: the T-number is checked (format only: no application id is set) and saved
        ws.EditingInvoiceNumber = "t7123456789012";
        // Lower-case input is normalised, the badge reports the format check, and the number is
        // saved to the database at once.
        await ws.VerifyNtaInvoiceCommand.ExecuteAsync(null);
        Assert.Contains("形式確認済", ws.NtaVerificationBadge);
        // A format-valid number turns the qualified flag back on.
        Assert.True(ws.EditingIsQualifiedInvoice);
        Assert.Equal("T7123456789012", (await Fresh(host).GetReceiptsAsync(clientId)).Single(r => r.Id == receipt.Id).InvoiceNumber);

        // J11: line editing keeps the balance badge current
        ws.AddBalancedPairCommand.Execute(null);
        ws.AddCompositeEntryLinesCommand.Execute(null);
        // The balanced pair and the composite set bring the entry to seven lines, with debits
        // still equal to credits.
        Assert.Equal(7, ws.ActiveLines.Count);
        Assert.StartsWith("✓", ws.BalanceStatusBadge);
        // Removing the last credit line unbalances the entry.
        ws.DeleteJournalLineCommand.Execute(ws.ActiveLines.Last(l => l.Side == "CREDIT"));
        Assert.StartsWith("⚠", ws.BalanceStatusBadge);
        ws.AddCreditLineCommand.Execute(null);
        ws.AddDebitLineCommand.Execute(null);
        ws.ActiveLines[0].Amount += 100; // a grid edit
        // After each direct Amount change, RecalculateCurrentEntryBalanceCommand refreshes the
        // badge: it shows an imbalance after +100 and balance once the change is undone.
        ws.RecalculateCurrentEntryBalanceCommand.Execute(null);
        Assert.StartsWith("⚠", ws.BalanceStatusBadge);
        ws.ActiveLines[0].Amount -= 100;
        ws.RecalculateCurrentEntryBalanceCommand.Execute(null);
        Assert.StartsWith("✓", ws.BalanceStatusBadge);

        // J12: draft save persists entry, header and status, batch and audit
        ws.EditingRevisionReason = "金額の訂正 (\"税込\"表記)";
        // The revision reason contains quotes, and the audit check below parses the diff summary
        // as JSON to show that they survive.
        await ws.SaveDraftEntryCommand.ExecuteAsync(null);
        var entry = (await Fresh(host).GetJournalEntriesAsync(clientId)).Single(e => e.ReceiptId == receipt.Id);
        Assert.Equal(ws.ActiveLines.Count, entry.Lines.Count);
        var dbReceipt = (await Fresh(host).GetReceiptsAsync(clientId)).Single(r => r.Id == receipt.Id);
        // A draft save keeps the receipt at AiProcessed rather than Confirmed, and stores the
        // edited vendor.
        Assert.Equal((ReceiptStatus.AiProcessed, "ABC商事 本店"), (dbReceipt.Status, dbReceipt.VendorName));
        var draftAudit = AuditLogStore.LoadAll().First(a => a.Action == "RECEIPT_REVIEWED" && a.EntityId == receipt.Id.ToString());
        Assert.Equal("金額の訂正 (\"税込\"表記)", System.Text.Json.JsonDocument.Parse(draftAudit.DiffSummary).RootElement.GetProperty("revisionReason").GetString());

        // J13: confirming moves on to the next unconfirmed receipt and updates the batch
        await ws.ConfirmAndNextReceiptCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptStatus.Confirmed, (await Fresh(host).GetReceiptsAsync(clientId)).Single(r => r.Id == receipt.Id).Status);
        // Confirming moves the selection to a different receipt.
        Assert.NotEqual(receipt.Id, ws.SelectedReceipt!.Id);
        // One receipt moves from needs-review to confirmed in the batch counts, both in the view
        // model and in the store.
        Assert.Equal((1, 2), (ws.Batches[0].ConfirmedCount, ws.Batches[0].NeedsReviewCount));
        Assert.Equal(1, Assert.Single(UploadBatchStore.LoadAll()).ConfirmedCount);
    }

    [AvaloniaFact]
    public async Task J14_J17_StatusChangesAndMergeWithNext()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;
        // Reads one receipt through a fresh context on each call.
        Task<Receipt> Db(Guid id) => Fresh(host).GetReceiptsAsync(clientId).ContinueWith(t => t.Result.Single(r => r.Id == id));

        ws.FirstReceiptCommand.Execute(null);
        var first = ws.SelectedReceipt!;
        await ws.MarkReceiptExcludedCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptStatus.Excluded, (await Db(first.Id)).Status);
        // An excluded receipt shows under the EXCLUDED filter, and ALL brings back the rest.
        ws.SetReceiptStatusFilterCommand.Execute("EXCLUDED");
        Assert.Same(first, Assert.Single(ws.Receipts));
        ws.SetReceiptStatusFilterCommand.Execute("ALL");
        ws.SelectedReceipt = first;
        await ws.MarkReceiptOcrFailedCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptStatus.ReadFailed, (await Db(first.Id)).Status);

        // The ExportedLocked status is saved directly, and reselecting (null, then the receipt)
        // makes the view model pick up the locked state.
        first.Status = ReceiptStatus.ExportedLocked; // as an export leaves it
        await host.Services.GetRequiredService<ReceiptProcessingService>().SaveReceiptAsync(first);
        ws.SelectedReceipt = null;
        ws.SelectedReceipt = first;
        Assert.True(ws.IsCurrentReceiptExportedLocked);
        // Excluding a locked receipt leaves its stored status unchanged.
        await ws.MarkReceiptExcludedCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptStatus.ExportedLocked, (await Db(first.Id)).Status);
        // Unlocking returns the receipt to NeedsReview and writes a RECEIPT_UNLOCKED audit entry.
        await ws.UnlockExportedReceiptCommand.ExecuteAsync(null);
        Assert.Equal(ReceiptStatus.NeedsReview, (await Db(first.Id)).Status);
        Assert.Contains(AuditLogStore.LoadAll(), a => a.Action == "RECEIPT_UNLOCKED");

        // J17: the first shown receipt takes over the next one's amount and lines
        var (current, next) = (ws.Receipts[0], ws.Receipts[1]);
        var total = current.TotalAmount + next.TotalAmount;
        ws.SelectedReceipt = current;
        next.Status = ReceiptStatus.ExportedLocked; // an exported next receipt is not merged away
        // The merge is refused while the next receipt is ExportedLocked: three receipts remain,
        // and the current total is unchanged.
        await ws.MergeWithNextReceiptCommand.ExecuteAsync(null);
        Assert.Equal((3, total - next.TotalAmount), (ws.Receipts.Count, current.TotalAmount));
        next.Status = ReceiptStatus.NeedsReview;
        // With the next receipt no longer locked, the merge removes it from the list and the
        // database and adds its total to the current receipt.
        await ws.MergeWithNextReceiptCommand.ExecuteAsync(null);
        Assert.Equal(2, ws.Receipts.Count);
        var receipts = await Fresh(host).GetReceiptsAsync(clientId);
        Assert.DoesNotContain(receipts, r => r.Id == next.Id);
        Assert.Equal(total, receipts.Single(r => r.Id == current.Id).TotalAmount);
        var entry = (await Fresh(host).GetJournalEntriesAsync(clientId)).Single(e => e.ReceiptId == current.Id);
        // After the merge, the current receipt's entry holds four lines.
        Assert.Equal(4, entry.Lines.Count);
        // The stored batch drops the merged-away id and keeps two.
        Assert.Equal(2, Assert.Single(UploadBatchStore.LoadAll()).ReceiptIds.Count);
    }

    [AvaloniaFact]
    public async Task J15_J16_RetryCurrentAndBulkRetry()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;
        ws.FirstReceiptCommand.Execute(null);
        var old = ws.SelectedReceipt!;
        // This is a manual edit that the retry must replace.
        old.VendorName = "手入力の誤り";
        // The chosen PDF handling mode is carried over to the receipt that is read again.
        ws.SetPdfHandlingModeCommand.Execute("SPLIT");

        // The retry creates a receipt with a new id and deletes the old one. The new id takes the
        // old one's place in the batch, and the old entry is gone.
        await ws.RetryCurrentReceiptOcrCommand.ExecuteAsync(null);
        var fresh = ws.SelectedReceipt!;
        Assert.NotEqual(old.Id, fresh.Id);
        Assert.Equal(("セブンイレブン 新宿店", "SPLIT"), (fresh.VendorName, fresh.PdfHandlingMode));
        var receipts = await Fresh(host).GetReceiptsAsync(clientId);
        Assert.Equal(3, receipts.Count);
        Assert.DoesNotContain(receipts, r => r.Id == old.Id);
        Assert.Contains(fresh.Id, Assert.Single(UploadBatchStore.LoadAll()).ReceiptIds);
        Assert.DoesNotContain(ws.JournalEntries, e => e.ReceiptId == old.Id);
        Assert.Equal(3, ws.JournalEntries.Count);

        // J16: every shown receipt is read again from its stored attachment
        foreach (var r in ws.Receipts) r.VendorName = "誤り";
        await ws.BatchRetryFilteredReceiptsCommand.ExecuteAsync(null);
        receipts = await Fresh(host).GetReceiptsAsync(clientId);
        // All three vendors are read again from the stored attachments, overwriting the edits.
        Assert.Equal(new[] { "ABC商事", "セブンイレブン 新宿店", "タクシー東京" }, receipts.Select(r => r.VendorName).Order());
        Assert.Equal(3, (await Fresh(host).GetJournalEntriesAsync(clientId)).Count);

        // Receipts of a locked month are left as they stand.
        var taxi = ws.Receipts.Single(r => r.VendorName == "タクシー東京");
        // This saved total would be overwritten by a retry, but locking the period of its date
        // keeps it.
        taxi.TotalAmount = 2000m;
        await Fresh(host).SaveReceiptAsync(taxi);
        host.Main.SelectedClient!.LockPeriod("2025-05");
        await ws.BatchRetryFilteredReceiptsCommand.ExecuteAsync(null);
        Assert.Equal(2000m, (await Fresh(host).GetReceiptsAsync(clientId)).Single(r => r.Id == taxi.Id).TotalAmount);
    }

    [AvaloniaFact]
    public async Task MergeAndConfirmAfterABulkRetrySaveTheReloadedEntries()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;
        // A bulk retry reloads the receipts and entries before the merge.
        await ws.BatchRetryFilteredReceiptsCommand.ExecuteAsync(null);

        var (current, next) = (ws.Receipts[0], ws.Receipts[1]);
        // After switching away and back, the saved entry of the current receipt must still hold
        // the four merged lines once the merge and confirm are done.
        ws.SelectedReceipt = next; // looked at the second receipt, then back to the first
        ws.SelectedReceipt = current;
        await ws.MergeWithNextReceiptCommand.ExecuteAsync(null);
        await ws.ConfirmAndNextReceiptCommand.ExecuteAsync(null);

        var receipts = await Fresh(host).GetReceiptsAsync(clientId);
        Assert.DoesNotContain(receipts, r => r.Id == next.Id);
        Assert.Equal(ReceiptStatus.Confirmed, receipts.Single(r => r.Id == current.Id).Status);
        Assert.Equal(4, (await Fresh(host).GetJournalEntriesAsync(clientId)).Single(e => e.ReceiptId == current.Id).Lines.Count);
    }

    [AvaloniaFact]
    public async Task J18_J19_J23_ExportAllAndOneBatchToTheChosenFile()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        var clientId = host.Main.SelectedClient!.Id;
        var chosen = new List<string>();
        // Replaces the save dialog: it records each suggested file name and answers with a path
        // under the data folder.
        ws.PromptSaveCsvFilePathAsync = (name, _) =>
        {
            chosen.Add(name);
            return Task.FromResult(Path.Combine(host.DataFolder, "out", name));
        };

        // Called directly, ExportReportAsync returns the path it wrote.
        var path = await ws.ExportReportAsync("FREEE");
        Assert.Contains("タクシー東京", File.ReadAllText(path));
        await ws.ExportReportCommand.ExecuteAsync("MF");
        await ws.ExportReportCommand.ExecuteAsync("YAYOI");
        // Each of the three exports asks for a file name once.
        Assert.Equal(3, chosen.Count);
        // LastExportedFilePath points at the most recent export, the YAYOI file.
        var yayoi = File.ReadAllBytes(ws.LastExportedFilePath);
        // Only the ASCII letters of the vendor are checked here; the Yayoi file is decoded with
        // code page 932 further down.
        Assert.Contains("ABC", Encoding.ASCII.GetString(yayoi));
        Assert.True(ws.HasExportedFileAction);
        ws.OpenExportedFileCommand.Execute(null);   // J19: hands the file to the desktop; never throws
        ws.OpenExportedFolderCommand.Execute(null);
        ws.HandleStatusBarClickCommand.Execute(null);

        // J23: one batch only
        await ws.ImportReceiptBatchAsync([Text("later.txt", "文具店\n2025/06/02\n合計 ¥550")]);
        var batch = ws.Batches[0];
        await ws.ExportBatchYayoiCommand.ExecuteAsync(batch);
        // Code page 932 is Shift_JIS. The text must name the new receipt's vendor and none from
        // the first batch.
        var text = Encoding.GetEncoding(932, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback).GetString(File.ReadAllBytes(ws.LastExportedFilePath));
        Assert.Contains("文具店", text);
        Assert.DoesNotContain("タクシー", text);

        var jobs = ExportJobStore.LoadForClient(clientId);
        // Four export jobs are recorded, and the newest, first in the list, carries the batch's
        // number.
        Assert.Equal(4, jobs.Count);
        Assert.Equal(batch.BatchNo, jobs.First().BatchNo);
        Assert.Equal(4, AuditLogStore.LoadAll().Count(a => a.Action == "EXPORT_YAYOI"));
        // The system settings audit view lists the batch export under its export number.
        Assert.Contains(host.Main.SystemSettings.FilteredAuditLogs, a => a.Action == "EXPORT_YAYOI" && a.EntityId == jobs.First().ExportNo);
    }

    [AvaloniaFact]
    public async Task J20_To_J22_DashboardMemoOpenAndConfirmAllInTheWindow()
    {
        var (host, ws) = await StartWithReceiptsAsync();
        await ws.ImportReceiptBatchAsync([Text("later.txt", "文具店\n2025/06/02\n合計 ¥550")]);
        var window = new MainWindow { DataContext = host.Main };
        window.Show();
        host.Main.NavigateTo("DASHBOARD");
        // There are two batches with four files in all, every one still needing review.
        Assert.Equal((2, 4, 4), (ws.DashboardTotalBatches, ws.DashboardTotalFiles, ws.DashboardNeedsReviewFiles));

        // J20: memo edited in the card's own TextBox, Enter saves it
        var first = ws.Batches[1];
        first.StartEditMemoCommand.Execute(null);
        // Layout is run so the memo TextBox becomes visible; the card's box is picked by its
        // DataContext and its visibility.
        window.UpdateLayout();
        var memoBox = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.DataContext == first && t.IsEffectivelyVisible);
        memoBox.Focus();
        memoBox.Text = "5月分 経費";
        // Enter commits the memo, leaves edit mode and stores the memo.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(("5月分 経費", false), (first.Memo, first.IsEditingMemo));
        Assert.Equal("5月分 経費", UploadBatchStore.LoadAll().Single(b => b.Id == first.Id).Memo);

        // J21: open the batch in the workspace
        ws.OpenBatchInWorkspaceCommand.Execute(first);
        // Opening a batch switches to the workspace tab and filters the list to its three
        // receipts; clearing the filter shows all four.
        Assert.Equal((0, true, 3), (host.Main.SelectedTabIndex, ws.IsFilteredByBatch, ws.Receipts.Count));
        ws.ClearBatchFilterCommand.Execute(null);
        Assert.Equal(4, ws.Receipts.Count);

        // J22: confirm all receipts of that batch
        await ws.ConfirmAllBatchReceiptsCommand.ExecuteAsync(first);
        var statuses = (await Fresh(host).GetReceiptsAsync(host.Main.SelectedClient!.Id)).ToDictionary(r => r.Id, r => r.Status);
        Assert.All(first.ReceiptIds, id => Assert.Equal(ReceiptStatus.Confirmed, statuses[id]));
        Assert.Equal(ReceiptStatus.NeedsReview, statuses[ws.Batches[0].ReceiptIds[0]]);
        Assert.Equal((3, "COMPLETED"), (first.ConfirmedCount, first.StatusCode));
        Assert.Equal(3, UploadBatchStore.LoadAll().Single(b => b.Id == first.Id).ConfirmedCount);
        window.Close();
    }
}
