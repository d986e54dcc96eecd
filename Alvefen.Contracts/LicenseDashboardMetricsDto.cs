/*
 * Carries eight integer license counts for a dashboard as one immutable, value-compared record.
 */
namespace Alvefen.Contracts;

public sealed record LicenseDashboardMetricsDto(
    int ActiveLicenses,
    int TrialLicenses,
    int GraceActiveLicenses,
    int ExpiringSoonLicenses,
    int SuspendedLicenses,
    int ExpiredLicenses,
    int CustomersWithoutUsableLicense,
    int ServerLimitViolations);
