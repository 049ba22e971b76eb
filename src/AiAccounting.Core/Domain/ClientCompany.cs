using System;
using System.Collections.Generic;
using System.Linq;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 税理士事務所の顧問先 会計事務所の顧問先法人を表すコアモデル。
    /// クラウド会計連携の前提となる法人番号と適格請求書発行事業者番号（T＋13桁）を保持し、
    /// 複数顧問先を単一 DB に分離して処理する。
    /// </summary>
    public class ClientCompany
    {
        public Guid Id { get; set; }
        public string CompanyCode { get; set; } = string.Empty; // 顧問先コード（例: CLT001）
        public string Name { get; set; } = string.Empty;
        public string CorporateNumber { get; set; } = string.Empty; // 法人番号（13桁）
        public string IndustryType { get; set; } = string.Empty; // 業種
        /// <summary>
        /// Free-text code; values other than the three listed are not rejected here.
        /// </summary>
        public string TaxSystem { get; set; } = "Exclusive"; // Exclusive=税抜, Inclusive=税込, TaxExempt=非課税

        // ---- 課税方式設定 ----
        /// <summary>課税方式：taxation / exemption / simplified / special_10_80</summary>
        public string? TaxSystemType { get; set; }
        /// <summary>仕訳入力方式：tax_inclusive=税込経理, tax_separate=税抜経理</summary>
        public string? TaxInputMethod { get; set; }
        /// <summary>会計期間開始月：1〜12 (デフォルト 1)</summary>
        public int FiscalYearStartMonth { get; set; } = 1;
        /// <summary>会計期間開始日 (yyyy-MM-dd)</summary>
        public string? AccountingPeriodStart { get; set; }
        /// <summary>会計期間チェックを行うか</summary>
        public bool CheckAccountingPeriod { get; set; } = false;
        /// <summary>信頼度閾値 (0.0〜1.0)</summary>
        public decimal ConfidenceThreshold { get; set; } = 0.70m;
        /// <summary>税額端数処理方式</summary>
        public TaxRoundingMode RoundingMode { get; set; } = TaxRoundingMode.Floor;
        /// <summary>弥生会計 対象年度検知スキーマ（henshuyo0/henshuyo1/unknown）</summary>
        public string? YayoiTargetEdition { get; set; }

        // ---- 証票番号 / 会計ソフト連携規約 ----
        /// <summary>
        /// 日付元データの想定形式（"yyyy/MM/dd", "yyyy-MM-dd"）。
        /// 日付バリデーション・AI からの日付解釈に使用する。
        /// </summary>
        public string? ExportDateFormat { get; set; }

        /// <summary>
        /// CSV 出力時の複数仕訳集約モード。
        /// "per_journal"（既定・弥生会計/freee 標準。証ボリュームごと 1 件）
        /// または "per_file"（証ファイルごと合算 1 件。現行 ExportConstraints.MergeWithHeaderToSingleRecord 互換）。
        /// </summary>
        public string? JournalAggregationMode { get; set; }

        /// <summary>
        /// 取引要素が複合の場合に転記/解説/金額/変形科目を改行で連結する弥生憑票性格に対応する値。
        /// "newline"（既定。改行連結）/ "comma"（弥生「(複合)」カンマ並列連結）。
        /// ExportConstraints の COMPOSITE_CONJUNCTION_MINIMUM / OPENING_LINE_CONVENTION_REQUIRED /
        /// ITEM_COUNT_CAP に相当する制約を弥生連携強化時に満たすための列。
        /// </summary>
        public string? CompositeVoucherStyle { get; set; }

        /// <summary>
        /// 単一行 2 仕訳で振替を表現するフラグ（既定 1=可）。
        /// ExportConstraints.PER_LINE_SINGLE_JOURNAL の値を顧問先ごとに上書きできる新規列。
        /// </summary>
        public string? SingleVoucherFlag { get; set; }

        /// <summary>
        /// 会計ソフト向け出力時の借方/貸方の補助科目・部門。
        /// </summary>
        public string? ExportDebitSubAccount { get; set; }
        public string? ExportDebitDepartment { get; set; }
        public string? ExportCreditSubAccount { get; set; }
        public string? ExportCreditDepartment { get; set; }

        /// <summary>
        /// 作成可能者の表示名（例: 税理士名）。弥生の付箋仕訳・freee 行リスト（shiwake_txt 作成可能者）向け。
        /// </summary>
        public string? ExportGeneratedBy { get; set; }

        // ---- 顧問先ごとのポリシー上書き（ベストプラクティス確認ページで編集）----
        /// <summary>true のとき下記カスタム値が usePolicyFor(ClientCompany) の AiPolicyOverride になる</summary>
        public bool UseCustomPolicy { get; set; } = false;
        /// <summary>摘要テンプレート。null/空なら VOLUME 既定 "{日付}_{取引先}_{摘要}"</summary>
        public string? CustomDescriptionTemplate { get; set; }
        /// <summary>摘要の最大長（1〜60、既定 30）。超過分は考慮事項注記へ送る</summary>
        public int CustomMaxSummaryLength { get; set; } = 30;
        /// <summary>税抜/税込混在時の処理方針: standard_tax_separate | standard_tax_inclusive | ask_user</summary>
        public string? CustomPointHandlingMode { get; set; }
        /// <summary>AI がカテゴリを断定できない場合の勘定科目（null なら「雑費」）。会計事務所ごとの判断を固定化</summary>
        public string? CustomDefaultFallbackCategory { get; set; }

        /// <summary>
        /// Plain string status; only the values in the trailing note are expected.
        /// </summary>
        public string Status { get; set; } = "Active"; // Active, Inactive

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Navigation collections start empty rather than null, so callers can enumerate them
        /// without null checks.
        /// </summary>
        public List<ClientChartOfAccount> ChartOfAccounts { get; set; } = new();
        public List<AccountingRule> AccountingRules { get; set; } = new();
        public List<Receipt> Receipts { get; set; } = new();

        /// <summary>指定年月がロック済み会計期間に含まれるか</summary>
        public bool IsPeriodLocked(DateTime date)
        {
            // A null, empty or blank list means no period is locked, so every date passes.
            if (string.IsNullOrWhiteSpace(LockedPeriodsCsv)) return false;
            // Only year and month are compared, so any day in a locked month counts as locked,
            // e.g. 2024-03-15 matches "2024-03".
            var target = date.ToString("yyyy-MM");
            // Entries are trimmed and matched case-insensitively, so " 2024-03 ; 2024-04" still
            // matches both months.
            return LockedPeriodsCsv.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(target, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>年月をロック済み期間に追加する</summary>
        public void LockPeriod(string yearMonth)
        {
            // Rebuilding through a set keeps the stored list free of duplicates when the same
            // month is locked twice.
            var hs = LockedPeriodsCsv.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The value is added as given without format checks, so it must be in yyyy-MM form or
            // IsPeriodLocked will never match it.
            hs.Add(yearMonth);
            // Sorted ordinal-style output keeps yyyy-MM values in chronological order, e.g.
            // "2024-01;2024-03".
            LockedPeriodsCsv = string.Join(";", hs.OrderBy(x => x));
        }

        /// <summary>ロック済み年月（セミコロン区切り）</summary>
        public string LockedPeriodsCsv { get; set; } = string.Empty;
    }
}
