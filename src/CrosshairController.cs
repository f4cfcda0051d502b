/*
 * Keeps one overlay window for each selected screen and rebuilds the whole set on every Refresh.
 * Existing windows are closed and disposed first, nothing is shown when the crosshair is disabled
 * or fully transparent, and if creation fails part way, the windows already made are removed
 * before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace ObleTix {
internal sealed class CrosshairController : IDisposable {
    readonly List<CrosshairOverlay> overlays = new List<CrosshairOverlay>();
    public int Count { get { return overlays.Count; } }
    public void Refresh(CrosshairSettings settings, Screen[] screens) {
        Dispose();
        if (!settings.Enabled || settings.Opacity == 0) return;
        try {
            foreach (var screen in screens) {
                if (settings.AllMonitors || settings.Monitors.Contains(screen.DeviceName)) {
                    var overlay = new CrosshairOverlay(settings, screen.Bounds);
                    overlays.Add(overlay); overlay.Show();
                }
            }
        } catch { Dispose(); throw; }
    }
    public void Dispose() {
        foreach (var overlay in overlays) { overlay.Close(); overlay.Dispose(); }
        overlays.Clear();
    }
}
}
