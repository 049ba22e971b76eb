/*
 * Scores how far an AI-extracted journal entry can be trusted, from 0 to 1, and lists a warning
 * for each check that fails. Evaluate adds up weighted points: half comes from the OCR confidence,
 * and the rest from checks on balance, date, invoice number and rule matching. Partial credit is
 * given when the invoice number is absent or no rule matched. The rounded score is then mapped to
 * a High, Medium or Low level.
 */
using System;
using System.Collections.Generic;

namespace AiAccounting.Core.Confidence;

/// <summary>
/// AI 解析置信度评估结果
/// </summary>
public record ConfidenceAssessment(
    decimal OverallScore,
    ConfidenceLevel Level,
    IReadOnlyList<string> Warnings);

/// <summary>
/// 會計仕訳抽取 AI 确信度评分引擎 (Confidence Scorer)
/// </summary>
public static class ConfidenceScorer
{
    public static ConfidenceAssessment Evaluate(
        decimal ocrConfidence,
        bool isBalanced,
        bool hasValidDate,
        decimal totalAmount,
        string? invoiceNumber,
        bool isTNumberChecksumValid,
        bool isRuleMatched)
    {
        // Warnings collect in check order, one per failed or partial check, so a fully passing
        // entry returns an empty list.
        var warnings = new List<string>();

        // 1. OCR 識別置信度 (最大量 50%)
        decimal score = Math.Clamp(ocrConfidence, 0.0M, 1.0M) * 0.50M;

        // 2. 貸借平衡検証 (最大量 20%)
        if (isBalanced && totalAmount > 0)
        {
            // A balanced entry still earns nothing when its total is zero or negative, since both
            // conditions must hold.
            score += 0.20M;
        }
        else
        {
            warnings.Add("借贷金额未平衡或总额为 0");
        }

        // 3. 日期合法性检查 (最大量 10%)
        if (hasValidDate)
        {
            score += 0.10M;
        }
        else
        {
            warnings.Add("交易日期缺失或异常");
        }

        // 4. インボイス T 番号チェックサム (最大量 10%)
        if (!string.IsNullOrWhiteSpace(invoiceNumber))
        {
            if (isTNumberChecksumValid)
            {
                score += 0.10M;
            }
            else
            {
                warnings.Add($"适格請求書番号 ({invoiceNumber}) 校验和无效");
            }
        }
        else
        {
            warnings.Add("未检测到适格請求書番号 (T番号)，按过渡期非适格处理");
            // A missing invoice number scores 0.05, while a present number with a bad checksum
            // scores 0.
            score += 0.05M;
        }

        // 5. 專屬勘定科目マスター・ルール命中 (最大量 10%)
        if (isRuleMatched)
        {
            score += 0.10M;
        }
        else
        {
            warnings.Add("未命中专属记账规则，已应用默认科目 (消耗品費)");
            // An unmatched rule still earns 0.03, so an entry that passes every other check can
            // reach 0.93 and stay High.
            score += 0.03M;
        }

        // Worked example: OCR 0.9 gives 0.45, then +0.20 for balance, +0.10 for date, +0.05 for no
        // invoice number and +0.10 for a matched rule, for 0.90 and High. If the rule is
        // unmatched, the total is 0.83 and the level is Medium.
        decimal finalScore = Math.Round(Math.Clamp(score, 0.0M, 1.0M), 2);

        // AI 確信度区間の再分類
        ConfidenceLevel level = finalScore switch
        {
            >= 0.85M => ConfidenceLevel.High,
            >= 0.65M => ConfidenceLevel.Medium,
            _ => ConfidenceLevel.Low
        };

        return new ConfidenceAssessment(finalScore, level, warnings);
    }
}
