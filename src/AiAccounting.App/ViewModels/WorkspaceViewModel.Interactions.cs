/*
 * Opens the most recently exported file, or the folder holding it, using each operating system's
 * own tools, and builds the debit/credit balance text for a journal entry. OpenExportedFolder and
 * OpenExportedFile both read LastExportedFilePath and return without doing anything when it is
 * blank. HandleStatusBarClick passes a status-bar click on to the folder action, but only while
 * HasExportedFileAction is set. Any exception thrown while starting the process is caught and
 * discarded, so a failed launch shows the user nothing.
 */
using System;
using System.IO;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Accounting;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel
{
    [RelayCommand]
    public void OpenExportedFolder()
    {
        if (string.IsNullOrWhiteSpace(LastExportedFilePath)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // Finder can only select a file that still exists; when the file is gone, the code
                // opens its containing directory instead.
                if (File.Exists(LastExportedFilePath))
                {
                    // Select the file in Finder
                    var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                    // ArgumentList passes each argument separately, so a path containing spaces
                    // needs no manual quoting.
                    psi.ArgumentList.Add("-R");
                    psi.ArgumentList.Add(LastExportedFilePath);
                    Process.Start(psi);
                }
                else
                {
                    var dir = Path.GetDirectoryName(LastExportedFilePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                        psi.ArgumentList.Add(dir);
                        Process.Start(psi);
                    }
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // This overload takes a single argument string, so the path is quoted inline.
                // Unlike the macOS branch, it does not check whether the file exists first.
                var psi = new ProcessStartInfo("explorer.exe", $"/select,\"{LastExportedFilePath}\"") { UseShellExecute = true };
                Process.Start(psi);
            }
            else
            {
                // On other platforms the directory path is shell-executed, which leaves it to the
                // desktop's default handler for folders.
                var dir = Path.GetDirectoryName(LastExportedFilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    var psi = new ProcessStartInfo(dir) { UseShellExecute = true };
                    Process.Start(psi);
                }
            }
        }
        catch { }
    }

    [RelayCommand]
    public void OpenExportedFile()
    {
        // Both a non-blank path and an existing file are required, so nothing is opened after the
        // export is deleted or moved.
        if (string.IsNullOrWhiteSpace(LastExportedFilePath) || !File.Exists(LastExportedFilePath)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                psi.ArgumentList.Add(LastExportedFilePath);
                Process.Start(psi);
            }
            else
            {
                // Shell execution opens the file in whatever application is associated with its
                // type.
                var psi = new ProcessStartInfo(LastExportedFilePath) { UseShellExecute = true };
                Process.Start(psi);
            }
        }
        catch { }
    }

    [RelayCommand]
    public void HandleStatusBarClick()
    {
        if (HasExportedFileAction && !string.IsNullOrWhiteSpace(LastExportedFilePath))
        {
            OpenExportedFolder();
        }
    }

    private void RefreshBalanceBadge(JournalEntry entry)
    {
        var result = BalanceValidator.Validate(entry);

        // N0 uses group separators and no decimals, so 1234.56 appears as "1,235". The difference
        // is shown as an absolute value, so the side that is larger is only visible by comparing
        // the two totals.
        BalanceStatusBadge = result.IsBalanced
            ? $"✓ 借贷平衡: 借方 ¥{result.TotalDebit:N0} = 贷方 ¥{result.TotalCredit:N0}"
            : $"⚠ 借贷差额: ¥{Math.Abs(result.Difference):N0} (借 ¥{result.TotalDebit:N0} / 贷 ¥{result.TotalCredit:N0})";
    }
}
