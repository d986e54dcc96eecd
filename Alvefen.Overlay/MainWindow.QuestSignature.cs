using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>Everything the quests tab shows of one quest, so RenderQuestsTab rebuilds only when it changed.</summary>
    private static string QuestSignature(QuestDto quest) => string.Join("~",
        quest.Id, QuestPresentation.Name(quest), QuestPresentation.Description(quest), quest.Period, quest.Kind,
        QuestPresentation.GoalText(quest), quest.Xp, quest.BpXp, string.Join(",", QuestPresentation.RewardChips(quest)),
        quest.Progress, quest.PeriodKey, quest.CompletedAt?.ToUnixTimeSeconds(), quest.ClaimedAt?.ToUnixTimeSeconds());
}
