namespace Alvefen.Contracts;

/// <summary>Progress state of one quest.</summary>
public enum QuestState
{
    /// <summary>
    /// Open is 0, so a default QuestState reads as Open.
    /// </summary>
    Open = 0,

    Completed = 1,

    Claimed = 2,
}
