namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 消費税の端数処理。別名は同じ処理を指す。
    /// </summary>
    public enum TaxRoundingMode
    {
        Floor = 0,
        Round = 1,
        Ceil = 2,

        FloorDiscount = Floor,
        RoundDown = Floor,
        FLOOR = Floor,
        ROUND = Round,
        CEIL = Ceil
    }

    /// <summary>
    /// 推論ルート: 0 = ローカル ONNX, 1 = オンライン, 2 = ハイブリッド。
    /// </summary>
    public enum AiEngineMode
    {
        Local = 0,
        Online = 1,
        Hybrid = 2
    }

    /// <summary>
    /// データベース運用モード。
    /// </summary>
    public enum StorageMode
    {
        SQLITE_CUSTOMER_LOCAL = 0,
        PGSQL_FIRM_LAN = 1
    }
}
