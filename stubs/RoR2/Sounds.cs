// Stand-in for the game's one-shot point sounds (RoR2.Audio.PointSoundManager) and for Wwise's AkGameObj,
// AkSoundEngine and AkEventIdArg, which can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Wwise's component for a GameObject that sounds play from: while enabled, it sends its position every frame.
public partial class AkGameObj : MonoBehaviour
{
    private void Update() => AkSoundEngine.SetObjectPosition(gameObject, transform.position);
}

public partial struct AkEventIdArg
{
    public uint id;
    public AkEventIdArg(uint id) => this.id = id;
}

public static partial class AkSoundEngine
{
    // Events posted (a playing id of 0 means nothing plays) and positions sent, as the sound engine sees them.
    public static int eventsPosted { get; private set; }
    public static int positionUpdates { get; private set; }
    private static uint lastPlayingId;

    // Wwise's id of a name: the 32-bit FNV-1 hash of the lower-case name.
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant())
            hash = (hash * 16777619) ^ (byte)c;
        return hash;
    }

    public static uint PostEvent(uint eventId, GameObject gameObject)
    {
        eventsPosted++;
        return eventId == 0 || !gameObject ? 0 : ++lastPlayingId;
    }

    public static uint PostEvent(string eventName, GameObject gameObject) =>
        PostEvent(eventName == null ? 0 : GetIDFromString(eventName), gameObject);

    public static void SetObjectPosition(GameObject gameObject, Vector3 position) => positionUpdates++;
}

namespace RoR2.Audio
{
    // Plays one-shot sounds at a point, each from a pooled emitter that is freed once its sound has had its time.
    public static partial class PointSoundManager
    {
        private struct TimeoutInfo
        {
            public AkGameObj emitter;
            public float endTime;
        }

        private const float emitterHoldSeconds = 1f;
        private static readonly Stack<AkGameObj> emitterPool = new Stack<AkGameObj>();
        private static readonly Queue<TimeoutInfo> timeouts = new Queue<TimeoutInfo>();
        private static GameObject updater;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint EmitSoundLocal(AkEventIdArg akEventId, Vector3 position)
        {
            var emitter = Place(position);
            return AkSoundEngine.PostEvent(akEventId.id, emitter.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint EmitSoundLocal(string soundEventName, Vector3 position)
        {
            var emitter = Place(position);
            return AkSoundEngine.PostEvent(soundEventName, emitter.gameObject);
        }

        private static AkGameObj Place(Vector3 position)
        {
            if (!updater) new GameObject("PointSoundManager").AddComponent<Updater>();
            var emitter = RequestEmitter();
            emitter.transform.position = position;
            timeouts.Enqueue(new TimeoutInfo { emitter = emitter, endTime = Time.unscaledTime + emitterHoldSeconds });
            return emitter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AkGameObj RequestEmitter()
        {
            if (emitterPool.Count > 0) return emitterPool.Pop();
            var go = new GameObject("SoundEmitter");
            Object.DontDestroyOnLoad(go);
            return go.AddComponent<AkGameObj>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FreeEmitter(AkGameObj emitter) => emitterPool.Push(emitter);

        private static void StaticUpdate()
        {
            while (timeouts.Count > 0 && timeouts.Peek().endTime <= Time.unscaledTime)
                FreeEmitter(timeouts.Dequeue().emitter);
        }

        private sealed class Updater : MonoBehaviour
        {
            private void Awake() => updater = gameObject;
            private void Update() => StaticUpdate();
        }
    }
}
