/*
 * Loads one music track when ready, plays it at 0 dB and replays it on each Finished signal so it
 * loops. Volume uses a 0–100 linear scale mapped to decibels, with -80 dB as the muted level.
 */
using Godot;

[ScriptPath("res://code/AudioManager.cs")]
public partial class AudioManager : AudioStreamPlayer
{
    private float _previousVolume = 50.0f;
    public override void _Ready()
    {
        GD.Print("🔍 Setting up AudioStreamPlayer...");

        AudioStream music = GD.Load<AudioStream>("res://code/music_gen/BioFoundry_Cosmic_Convergence.mp3");
        if (music != null)
        {
            Stream = music;
            VolumeDb = 0.0f;
            Play();

            Finished += () => Play();

            GD.Print("✅ Music file loaded and playing.");
        }
        else
        {
            GD.PrintErr("❌ ERROR: Failed to load music file! Check the path.");
        }
    }

    // Toggle mute/unmute
    public void ToggleMute()
    {
        if (VolumeDb > -80.0f)
        {
            // Saves the level on the 0–100 scale so unmuting can restore it; at 0 dB this stores
            // 100.
            _previousVolume = Mathf.DbToLinear(VolumeDb) * 100.0f;
            VolumeDb = -80.0f;
            GD.Print("🔇 Music Muted");
        }
        else
        {
            VolumeDb = Mathf.LinearToDb(_previousVolume / 100.0f);
            GD.Print($"🔊 Music Unmuted: Volume at {_previousVolume}");
        }
    }

    // Adjust volume dynamically
    public void SetVolume(float value)
    {

        // A value of 50 maps to 0.5 linear, about -6 dB.
        float volumeDb = Mathf.LinearToDb(value / 100.0f);
        VolumeDb = volumeDb;
        GD.Print($"🔊 Volume set to: {value} ({volumeDb} dB)");
    }
}
