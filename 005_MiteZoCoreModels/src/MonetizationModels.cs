namespace MiteZo.Core.Models;

/// <summary>
/// 파트너스 매칭 대상 (예: 키보드, 마우스패드). <see cref="Anchor"/>는 슬롯 E {{Affiliate:앵커}} 문서 키.
/// </summary>
public sealed record AffiliateProduct(
    string Anchor,
    string DisplayName,
    string Category,
    string Url,
    string Partner,
    decimal? PriceFromKrw = null);

/// <summary>
/// RecommendedProduct and AffiliateAnchor are independent optional values; nothing in this record forces the
/// anchor to equal RecommendedProduct.Anchor.
/// </summary>
public sealed record Prescription(
    string Title,
    string Body,
    PrescriptionUrgency Urgency,
    DiagnosticSeverity SourceSeverity,
    DiagnosticCategory SystemCategory,
    AffiliateProduct? RecommendedProduct = null,
    /// <summary>Smart Banner 치환에 쓰는 스냅샷 앵커 (상품 카탈로그 대조 성공 시).</summary>
    string? AffiliateAnchor = null);
