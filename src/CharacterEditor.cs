using Godot;

public static class CharacterEditor
{
    /// <summary>
    /// Adds two eyes as children of the cube, so they move and rotate with it; each call adds four
    /// more nodes.
    /// </summary>
    public static void AddEyes(RigidBody3D cube)
    {
        // Pulls every eye part 0.6 back along Z, so whites sit at z 0.5 and pupils at 0.6, in
        // front of them.
        var smiley_offset = 0.6f;

        // Material for the eye white and pupil
        var eyeWhiteMaterial = new StandardMaterial3D();
        // Shared by both eye whites, so changing it recolours both eyes.
        eyeWhiteMaterial.AlbedoColor = new Color(1, 1, 1); // White color for the eye white

        var pupilMaterial = new StandardMaterial3D();
        pupilMaterial.AlbedoColor = new Color(0, 0, 0); // Black color for the pupil

        // Left Eye White
        var leftEyeWhite = new MeshInstance3D
        {
            Name = "LeftEyeWhite",
            Mesh = new SphereMesh(),
            MaterialOverride = eyeWhiteMaterial,
            Scale = new Vector3(0.2f, 0.2f, 0.2f),
            Position = new Vector3(-0.3f, 0.3f, 1.1f - smiley_offset) // Adjust position for the left eye
        };
        // Each white is a 0.2-scaled sphere, x ±0.3 and y 0.3, so the eyes are mirrored about the
        // cube's centre.
        cube.AddChild(leftEyeWhite);

        // Left Eye Pupil
        var leftEyePupil = new MeshInstance3D
        {
            Name = "LeftEyePupil",
            Mesh = new SphereMesh(),
            MaterialOverride = pupilMaterial,
            Scale = new Vector3(0.1f, 0.1f, 0.1f),
            Position = new Vector3(-0.3f, 0.3f, 1.2f - smiley_offset) // Adjust position for the left pupil
        };
        // Pupils sit 0.1 further out in Z than the whites so they show in front of them.
        cube.AddChild(leftEyePupil);

        // Right Eye White
        var rightEyeWhite = new MeshInstance3D
        {
            Name = "RightEyeWhite",
            Mesh = new SphereMesh(),
            MaterialOverride = eyeWhiteMaterial,
            Scale = new Vector3(0.2f, 0.2f, 0.2f),
            Position = new Vector3(0.3f, 0.3f, 1.1f - smiley_offset) // Adjust position for the right eye
        };
        cube.AddChild(rightEyeWhite);

        // Right Eye Pupil
        var rightEyePupil = new MeshInstance3D
        {
            Name = "RightEyePupil",
            Mesh = new SphereMesh(),
            MaterialOverride = pupilMaterial,
            Scale = new Vector3(0.1f, 0.1f, 0.1f),
            Position = new Vector3(0.3f, 0.3f, 1.2f - smiley_offset) // Adjust position for the right pupil
        };
        cube.AddChild(rightEyePupil);
    }
}
