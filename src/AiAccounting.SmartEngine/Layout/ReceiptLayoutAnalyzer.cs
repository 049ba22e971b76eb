namespace AiAccounting.SmartEngine.Layout;

using AiAccounting.SmartEngine.Ocr;

public record PassbookRow(DateTime Date, string Description, decimal Withdrawal, decimal Deposit, decimal Balance);

public static class ReceiptLayoutAnalyzer
{
    /// <summary>
    /// Determines if an input document is a Retail Receipt, a Tax Invoice or a Bank Passbook
    /// </summary>
    public static DocumentLayoutType ClassifyLayout(IReadOnlyList<OcrTextBlock> blocks)
    {
        // Blocks are joined with spaces, so a keyword split across two blocks is not matched.
        var fullText = string.Join(" ", blocks.Select(b => b.Text));

        // Banking keywords classification
        if (fullText.Contains("กู๊รคสมุด") || fullText.Contains("ถอน") || fullText.Contains("ฝาก") || fullText.Contains("ธนาคาร"))
        {
            return DocumentLayoutType.BankPassbook;
        }

        // Tax Invoice keywords
        if (fullText.Contains("ใบกำกับภาษี") || fullText.Contains("เลขประจำตัวผู้เสียภาษี"))
        {
            return DocumentLayoutType.TaxInvoice;
        }

        return DocumentLayoutType.RetailReceipt;
    }

    /// <summary>
    /// For Thai rows that lack alignment spaces, group terms by vertical coordinate Y (+/- tolerance)
    /// </summary>
    public static IReadOnlyList<string> GroupLinesByVerticalCoordinate(IReadOnlyList<OcrTextBlock> blocks, double yTolerance = 12.0)
    {
        if (blocks.Count == 0) return Array.Empty<string>();

        // Sort by Y and then X
        var sorted = blocks.OrderBy(c => c.BoundingBox.Y).ThenBy(c => c.BoundingBox.X).ToList();
        var rowsGroups = new List<List<OcrTextBlock>>();

        foreach (var block in sorted)
        {
            var lastGroup = rowsGroups.LastOrDefault();
            // Compared against the group's first block, not its previous one, so a row cannot
            // drift downward word by word; with tolerance 12, blocks at Y 100, 110 and 115 give
            // rows {100, 110} and {115}.
            if (lastGroup != null && Math.Abs(lastGroup[0].BoundingBox.Y - block.BoundingBox.Y) <= yTolerance)
            {
                lastGroup.Add(block);
            }
            else
            {
                rowsGroups.Add(new List<OcrTextBlock> { block });
            }
        }

        // Each row is re-sorted by X because a slightly higher word further right sorts earlier by
        // Y.
        return rowsGroups.Select(g => string.Join("  ", g.OrderBy(x => x.BoundingBox.X).Select(x => x.Text))).ToList();
    }
}
