using Godot;

public partial class ToggleCanvas : CanvasLayer
{
    private TextureRect _background;
    private ColorRect _fadeOverlay;

    public override void _Ready()
    {
        SetProcess(true);

        // Create background texture rect
        _background = new TextureRect
        {
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            SizeFlagsHorizontal = Control.SizeFlags.Expand,
            SizeFlagsVertical = Control.SizeFlags.Expand,
            AnchorTop = 0,
            AnchorBottom = 1,
            AnchorLeft = 0,
            AnchorRight = 1,
            Size = GetViewport().GetVisibleRect().Size
        };

        // Load texture from asset
        var texture = GD.Load<Texture2D>("res://assets/biofoundry_FINAL_FADE.png");
        if (texture != null)
        {
            _background.Texture = texture;
        }
        else
        {
            GD.PrintErr("Failed to load background image!");
        }

        // Create fade overlay with transparency
        _fadeOverlay = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.4f), // Black with 40% opacity
            SizeFlagsHorizontal = Control.SizeFlags.Fill,
            SizeFlagsVertical = Control.SizeFlags.Fill,
            AnchorTop = 0,
            AnchorBottom = 1,
            AnchorLeft = 0,
            AnchorRight = 1,
            Size = GetViewport().GetVisibleRect().Size
        };

        AddChild(_background);
        // Index 0 draws first under a CanvasLayer, so the image sits behind every child that
        // already existed when _Ready ran.
        MoveChild(_background, 0); // Ensure it's at the back

        AddChild(_fadeOverlay);
        // Index 1 places the 40% black overlay over the image but under any earlier children,
        // which have shifted to index 2 and beyond.
        MoveChild(_fadeOverlay, 1); // Ensure it's above background but below UI elements
    }

    /// <summary>
    /// Sizes are copied again every frame because the initial Size was only the viewport size when
    /// _Ready ran.
    /// </summary>
    public override void _Process(double delta)
    {
        // Resize background dynamically when viewport size changes
        var newSize = GetViewport().GetVisibleRect().Size;
        _background.Size = newSize;
        _fadeOverlay.Size = newSize;
    }
    public override void _Input(InputEvent @event)
    {
        // keyEvent.Pressed is also true for echo events, which are skipped, so holding Escape
        // toggles visibility once.
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo && keyEvent.Keycode == Key.Escape)
        {
            // Showing the menu frees the cursor and hiding it captures the cursor again, so the
            // mouse mode always follows the overlay.
            Visible = !Visible;

            if (Visible)
            {
                Input.MouseMode = Input.MouseModeEnum.Visible;
            }
            else
            {
                Input.MouseMode = Input.MouseModeEnum.Captured;
            }
        }
    }
}
