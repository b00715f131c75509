/*
 * Rebuilds the status bar from the loaded scene and projection mode, and focuses the settings tabs
 * when the popup opens.
 */
using System.Windows;

namespace ModelViewer;

public partial class MainWindow : Window
{
    private void UpdateStatus()
    {
        ProjectionButton.Content = useOrthographic ? "Orthographic" : "Perspective";
        // With no scene, the counts are skipped but the projection label still updates.
        if (scene is null)
        {
            ModelStatus.Text = "No model loaded";
            return;
        }
        // N0 adds digit grouping, so 12345 shows as 12,345 under en-US.
        ModelStatus.Text = $"{modelFile} · {visibleParts:N0} of {scene.Parts.Count:N0} parts visible · {scene.VertexCount:N0} vertices · {scene.TriangleCount:N0} triangles";
        // RefreshRendering counts the parts whose edge overlay did not fit the edge budget.
        if (omittedEdges > 0)
            ModelStatus.Text += $" · edges left out on {omittedEdges:N0} parts";
    }

    private void SettingsPopup_Opened(object sender, EventArgs e) => ViewportSettingsTabs.Focus();
}
