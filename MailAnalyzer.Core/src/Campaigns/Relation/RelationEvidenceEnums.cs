/*
 * Enumerations describing one piece of relation evidence between two mails: the category it is
 * shown under, its nature (positive, contextual, negative or data quality), its specific kind, and
 * its strength. The kinds list covers shared addresses, routes, hosts and content, time closeness,
 * and the cases where a field could not be compared. Members are numbered from zero in declaration
 * order, so adding a kind in the middle shifts the numbers of every kind after it.
 */
namespace MailAnalyzer.Core.Campaigns.Relation;

/// <summary>
/// 関係証拠の表示カテゴリ。
/// </summary>
public enum RelationEvidenceCategory
{
    AddressAndRoute,
    SendingInfrastructure,
    LinkInfrastructure,
    MessageGeneration,
    BrandAndContent,
    Temporal,
    Negative,
    DataQuality,
}

/// <summary>
/// 関係証拠の性質。
/// </summary>
public enum RelationEvidenceNature
{
    /// <summary>同一・類似の制作や送信の兆候として扱う。</summary>
    Positive,

    /// <summary>状況の共通。</summary>
    Contextual,

    /// <summary>単一キャンペーンを示さない方向の所見。</summary>
    Negative,

    /// <summary>欠落や比較不能であること自体の記録。</summary>
    DataQuality,
}

/// <summary>関係証拠の種類。</summary>
public enum RelationEvidenceKind
{
    FromAddressExact,
    FromDomain,
    ReplyToAddressExact,
    ReplyToDomain,
    ReturnPathAddressExact,
    ReturnPathDomain,
    ObservedSourceIpExact,
    UrlHost,
    XMailerExact,
    UserAgentExact,
    SubjectNormalizedExact,
    BrandOfficialUrlHost,
    SameTarget,
    SamePrimaryClassification,
    CommonFinding,
    TimeProximity,
    BrandClaimedSenderAddress,
    SharedAssetLinksOnly,
    SourceIpNotShared,
    NoTechnicalEvidence,
    MailDateMissing,
    ReplyToNotComparable,
    XMailerNotComparable,
    UrlNotComparable,
    SourceIpNotComparable,
    FewComparableTechnicalFields,
}

/// <summary>
/// 関係証拠の強さの段階。
/// </summary>
public enum RelationEvidenceStrength
{
    /// <summary>
    /// Declared from weakest to strongest, so the values 0 to 3 rise with strength and numeric
    /// comparison follows that order.
    /// </summary>
    Reference,
    Weak,
    Moderate,
    Strong,
}
