// Stand-in for the Wwise sound engine (AkSoundEngine, AkGameObj, AkAudioListener): it plays nothing
// and keeps the sounds playing, each with its emitter and the volume last set for it.
using System.Collections.Generic;
using UnityEngine;

public sealed class AkGameObj : MonoBehaviour { }

public sealed class AkAudioListener : MonoBehaviour
{
    public sealed class Listeners
    {
        public List<AkAudioListener> ListenerList { get; } = new List<AkAudioListener>();
    }
    public static Listeners DefaultListeners { get; } = new Listeners();
    void OnEnable() { DefaultListeners.ListenerList.Add(this); }
    void OnDisable() { DefaultListeners.ListenerList.Remove(this); }
}

public static class AkSoundEngine
{
    public sealed class Sound
    {
        public uint Id;
        public string Name;
        public GameObject Emitter;
        public float Volume => AkSoundEngine.volumes.TryGetValue(Emitter, out var v) ? v : 1f;
    }
    static uint next = 1;
    static readonly Dictionary<GameObject, float> volumes = new Dictionary<GameObject, float>();
    /// <summary>The sounds playing now, oldest first.</summary>
    public static List<Sound> Playing { get; } = new List<Sound>();
    public static bool IsInitialized() => true;
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        var sound = new Sound { Id = next++, Name = eventName, Emitter = gameObject };
        Playing.Add(sound);
        return sound.Id;
    }
    public static void StopPlayingID(uint playingId, int transitionDuration) => Playing.RemoveAll(s => s.Id == playingId);
    public static void SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume) => volumes[emitter] = volume;
}

namespace KinematicCharacterController
{
    /// <summary>Stand-in for the kinematic motor under the game's CharacterMotor.</summary>
    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundedUntil;
        public void ForceUnground(float time = .1f) { ungroundedUntil = Time.time + time; }
    }
}
