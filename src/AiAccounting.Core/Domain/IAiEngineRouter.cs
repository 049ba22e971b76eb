using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 複数の推論エンジンを動的に切り替えるためのルーターインターフェース。
    /// </summary>
    public interface IAiEngineRouter : IReceiptExtractor
    {
        /// <summary>
        /// Switching the mode changes which engine the inherited extraction call routes to.
        /// </summary>
        AiEngineMode CurrentMode { get; set; }

        /// <summary>Gemini Cloud API 用 API キーの取得/保存先。</summary>
        string GeminiApiKey { get; set; }

        /// <summary>
        /// 機密データ（Local）モードでも、ユーザー明示のトグルが有効なら
        /// Gemini 転送を許可する。既定 false。
        /// </summary>
        bool AllowOnlineGemini { get; set; }

        /// <summary>
        /// 汎用オンラインモデルの設定(プロバイダー・モデル名・エンドポイント・APIキー)を
        /// 登録する。個別プロパティ代入に加えて1回の呼出でまとめて設定する。
        /// </summary>
        void ConfigureOnlineModel(string? providerType, string? modelName, string? endpointUrl, string? apiKey) { }
    }
}
