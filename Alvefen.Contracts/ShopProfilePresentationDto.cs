/*
 * Immutable records carry a shop seller's legal and contact profile, together with disclosure text
 * built for display in German and English. The profile record embeds one disclosure record and
 * reports its own completeness through a flag and lists of missing and required field names.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;


/// <summary>
/// Holds full and compact disclosure text in German and English as De/En pairs, next to the seller
/// fields of the same names.
/// </summary>
public sealed record ShopSellerDisclosureDto(
    
    string LegalName,
    
    string TextDe,
    
    string TextEn,
    
    string CompactLineDe,
    
    string CompactLineEn,
    
    string ContactEmail,
    
    string SupportContact,
    
    string ImprintUrl,

    
    string TermsUrl,
    
    string PrivacyUrl,
    
    string WithdrawalPolicyDe,
    
    string WithdrawalPolicyEn,
    
    string VatNote,
    
    string Address);

/// <summary>
/// UpdatedAt is nullable, so a profile may carry no timestamp.
/// </summary>
public sealed record ShopSellerProfileDto(
    
    bool Exists,
    
    string LegalName,
    
    string DisplayName,
    
    string ContactEmail,
    
    string SupportContact,
    
    string ImprintUrl,

    
    string TermsUrl,
    
    string PrivacyUrl,
    
    string WithdrawalPolicyDe,
    
    string WithdrawalPolicyEn,
    
    string VatNote,
    
    string Address,
    
    bool Complete,
    
    IReadOnlyList<string> MissingFields,
    
    IReadOnlyList<string> RequiredFields,
    
    ShopSellerDisclosureDto Disclosure,
    
    DateTimeOffset? UpdatedAt);
