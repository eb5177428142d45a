/*
 * Rewrites this label's text every frame with the engine's current frames-per-second count.
 */
using Godot;

public partial class FPS : Label
{
    public override void _Process(double delta)
    {
        Text = $"FPS: {Engine.GetFramesPerSecond()}";
    }
}
