// Stand-in for the game's (Ascent) sounds: a SoundDec plays its stream from a player placed in the world.
using Ascent.Engine;
using Ascent.Entities;
using Dec;
using Godot;

namespace Ascent.Audio;

public class SoundDec : AscentDec
{
    public string Path;

    public void PlayAt(Vector3 position)
    {
        AudioStream stream = (string.IsNullOrEmpty(Path) ? null : ResourceLoader.Load<AudioStream>(Path)) ?? new AudioStream { ResourcePath = "game:" + DecName };
        var player = new AudioStreamPlayer3D { Stream = stream };
        GameRoot.MainNode.AddChild(player);
        player.GlobalPosition = position;
        player.Finished += player.QueueFree;
        player.Play();
    }
}

public static class SoundDecOf { public static SoundDec TreeChop => Database<SoundDec>.Get("TreeChop"); }
