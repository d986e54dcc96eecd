namespace Alvefen.Overlay.Services.AldaDexAdmin
{
    public enum GrowthOutcomeKind
    {
        Success,
        PartialSuccess,
        NothingChanged,
        GrowthRejected,
    }

    /// <summary>Why a growth change only partly succeeded.</summary>
    public enum GrowthPartialReason
    {
        MaximaPending,
        DinoChanged,
        NoPlan,
        FollowUpRejected,
        VerifyFailed,
        StillAdult,
    }

    /// <summary>How one fresh read after a growth change is judged.</summary>
    public enum GrowthPollDecision
    {
        Accepted,
        StaleGrowth,
        OtherSpecies,
        ReadFailed,
        SameMaxima,
    }

    public enum PrimeOutcomeKind
    {
        Confirmed,
        Rejected,
        NotYetVisible,
    }
}
