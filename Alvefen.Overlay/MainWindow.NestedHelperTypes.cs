/*
 * Helper types nested in the window: a marker exception, a feature module that forwards its
 * members to stored values and delegates, and a mutable colour slot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Alvefen.Overlay.Services.Features;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    private sealed class GarageReportedException : InvalidOperationException
    {
        /// <summary>
        /// The message is a fixed key; callers can tell this failure apart by its type.
        /// </summary>
        public GarageReportedException() : base("garage_reported") { }
    }

    private sealed partial class DelegateModule : IOverlayFeatureModule
    {
        public string Name => this._name;

        public IReadOnlyList<string> FeatureKeys => this._keys;

        public void Activate() => this._activate();

        public void Deactivate() => this._deactivate();
    }

    private sealed class SkinRegionSlot
    {
        /// <summary>
        /// Color starts equal to Fallback, the same grey, and Id and Name start empty rather than
        /// null.
        /// </summary>
        public string Id = "", Name = "", Fallback = "#808080", Color = "#808080";
    }
}
