namespace MailAnalyzer.Core.Profiles;

/// <summary>
/// 自社情報・取引先情報などのプロファイル読み込み結果を表す共通型。
/// 失敗時は Value に空値、Message にユーザー向けの説明を入れる。
/// </summary>
public sealed record ProfileLoadResult<T>(ProfileLoadStatus Status, T Value, string? Message);
