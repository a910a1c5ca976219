namespace MailAnalyzer.Core.Updates;

/// <summary>バージョン照合の結果。</summary>
public enum UpdateCheckStatus
{
    /// <summary>配布済みバージョンが現版より大きい。</summary>
    UpdateAvailable,

    /// <summary>バージョンが同じ。</summary>
    UpToDate,

    /// <summary>現版が配布済みより大きい。</summary>
    CurrentIsNewer,

    /// <summary>配布済みのバージョン文字列を解釈できない。</summary>
    InvalidVersion,
}

/// <summary>
/// 取得の失敗の分類。
/// </summary>
public enum UpdateFetchFailure
{
    None,

    /// <summary>接続・名前解決・TLS 検証などの通信の失敗。</summary>
    NetworkError,

    /// <summary>
    /// Timeout and Canceled are separate from NetworkError; a cancel is not a connection failure.
    /// </summary>
    Timeout,
    Canceled,

    /// <summary>HTTP 状態コードが正常系以外。</summary>
    BadStatus,

    /// <summary>受信サイズ上限を超えた。</summary>
    TooLarge,

    /// <summary>内容を解釈できない、または必須項目が欠けている。</summary>
    InvalidContent,
}

/// <summary>更新情報の入手元。</summary>
public enum UpdateInfoOrigin
{
    /// <summary>
    /// None is the default, used before any source has supplied information.
    /// </summary>
    None,

    /// <summary>キャッシュから得た。</summary>
    Cache,

    /// <summary>通信で得た。</summary>
    Network,
}

/// <summary>
/// 更新の重要度。
/// </summary>
public enum UpdateImportance
{
    /// <summary>一般的な配布。</summary>
    Normal,

    /// <summary>重大な配布。</summary>
    Critical,
}
