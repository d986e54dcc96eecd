/*
 * Static helpers that move a single viewer control between host borders and push a view state into
 * it. Attach detaches the viewer from any previous parent first, because a WPF element can have
 * only one logical parent. ApplyAsync then picks one of three paths: an empty message, a look-only
 * update for the same species, or a full species load.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alvefen.Overlay.Dino3D;

public static class Dino3DViewerHost
{
    public static void Attach(Dino3DViewerControl viewer, Border host)
    {
        if (ReferenceEquals(host.Child, viewer))
            return;

        Detach(viewer);
        host.Child = viewer;
    }

    public static void Detach(Dino3DViewerControl viewer)
    {
        // Only Panel, Border and ContentControl parents are handled; under any other parent the
        // viewer stays attached.
        switch (viewer.Parent)
        {
            case Panel panel:
                panel.Children.Remove(viewer);
                break;
            case Border border when ReferenceEquals(border.Child, viewer):
                border.Child = null;
                break;
            case ContentControl content when ReferenceEquals(content.Content, viewer):
                content.Content = null;
                break;
        }
    }

    public static async Task ApplyAsync(Dino3DViewerControl viewer, Dino3DViewState state, string emptyMessage)
    {
        if (!state.HasDino)
        {
            viewer.ShowEmpty(emptyMessage);
            return;
        }

        if (string.Equals(viewer.CurrentSpecies, state.Species, StringComparison.OrdinalIgnoreCase))
        {
            if (state.Pattern.HasValue)
                viewer.SetLook(state.Palette, state.Pattern);
            else
                viewer.SetPaletteDebounced(state.Palette, 0);
            return;
        }

        await viewer.LoadSpeciesAsync(state.Species!, state.Palette, state.Pattern);
    }
}
