/*
 * Profile load outcome; Loaded is zero, so a default status reads as loaded.
 */
namespace MailAnalyzer.Core.Profiles;

/// <summary>プロファイルの読み込み結果。</summary>
public enum ProfileLoadStatus
{
    Loaded,
    FileNotFound,
    ParseError,
}
