/*
 * Keeps one static draft editor model shared by all callers, so Resolve can return the last loaded
 * draft while the live model is unloaded and in the Empty or Error state. When a loaded live model
 * arrives, Resolve replaces the draft or merges into it.
 */
namespace Alvefen.Overlay.Services;

public static class SkinEditorDrafts
{
    public static readonly TimeSpan ApplyGrace = TimeSpan.FromSeconds(90);

    private static SkinEditorModel? _draft;

    public static SkinEditorModel? Current => _draft;

    public static SkinEditorModel Resolve(SkinEditorModel live)
    {
        if (!live.Loaded)
        {
            var held = _draft;
            if (held is { Loaded: true }
                && (held.DraftKey == live.DraftKey || live.Species is null)
                && live.PageState is SkinPageState.Empty or SkinPageState.Error)
            {
                return held;
            }

            return live;
        }

        var draft = _draft;
        // A loaded live model with a different DraftKey starts a new draft.
        if (draft is null || !draft.Loaded || _draft!.DraftKey != live.DraftKey)
        {
            _draft = live;
            return live;
        }

        _draft.AdoptLive(live, ApplyGrace);
        return _draft;
    }

    public static void Clear() => _draft = null;
}
