/*
 * Per-mail analysis outcome; Success is zero and therefore the default.
 */
namespace MailAnalyzer.Core.Models;

/// <summary>
/// 1通の解析の状態。
/// </summary>
public enum MailAnalysisStatus
{
    Success,
    PartialSuccess,
    InputParseFailed,
    FileNotFound,
    UnsupportedFormat,
    InternalError,
}
