using System;
using System.Collections.Generic;
using System.Windows;
using Alvefen.Overlay.Services.Features;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    private sealed class GarageReportedException : InvalidOperationException
    {
        public GarageReportedException() : base("garage_reported") { }
    }

    private sealed partial class DelegateModule : IOverlayFeatureModule
    {
        public string Name => this.fio;

        public IReadOnlyList<string> FeatureKeys => this.fip;

        public void Activate() => this.fiq();

        public void Deactivate() => this.fir();
    }

    private sealed class SkinRegionSlot
    {
        public string Id = "", Name = "", Fallback = "#808080", Color = "#808080";
    }
}
