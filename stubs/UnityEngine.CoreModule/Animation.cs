// Stand-in for Unity's animation and rendering components (UnityEngine.AnimationModule, renderers), which can't be had
// here: an Animator that plays one state at a time and advances it each frame while enabled (not while culled
// completely off screen), renderers whose visibility the camera's view decides, and Object.Instantiate.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public partial struct AnimatorStateInfo
    {
        internal string name;
        public float length { get; internal set; }
        public bool loop { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => this.name == name;
    }

    public partial class Animator : Behaviour
    {
        private static readonly List<Animator> all = new List<Animator>();
        private static AnimationSystem system;
        private AnimatorStateInfo state = new AnimatorStateInfo { name = "", length = 1f };
        private float time, transitionLeft;

        public AnimatorCullingMode cullingMode { get; set; }

        public Animator()
        {
            all.Add(this);
            if (!system)
            {
                var go = new GameObject("Animation system (stand-in)") { hideFlags = HideFlags.HideAndDontSave };
                system = go.AddComponent<AnimationSystem>();
            }
        }

        // Stand-in for a controller's state: its clip's length and loop flag, reached over a cross-fade of the given length.
        public void Play(string stateName, float length, bool loop, float transitionDuration = 0f)
        {
            state = new AnimatorStateInfo { name = stateName, length = length, loop = loop };
            time = 0f;
            transitionLeft = transitionDuration;
        }

        public bool IsInTransition(int layerIndex) => transitionLeft > 0f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var info = state;
            info.normalizedTime = state.length > 0f ? time / state.length : 1f;
            return info;
        }

        private bool Culled()
        {
            if (cullingMode != AnimatorCullingMode.CullCompletely) return false;
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.isVisible) return false;
            return true;
        }

        // Unity's animation pass: every enabled animator that is not culled moves on by the frame's time.
        private sealed class AnimationSystem : MonoBehaviour
        {
            private void Update()
            {
                all.RemoveAll(a => !a);
                foreach (var a in all.ToArray())
                {
                    if (!a.isActiveAndEnabled || a.Culled()) continue;
                    a.time += Time.deltaTime;
                    a.transitionLeft -= Time.deltaTime;
                }
            }
        }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        // Stand-in for the camera's view: whether the renderer lies in it (set by the host as its camera moves).
        public bool inCameraView { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy && inCameraView;
    }

    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class MeshRenderer : Renderer { }

    public partial struct Color
    {
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public partial class Component
    {
        public Component GetComponent(string type) => gameObject.components.Find(c => c && c.GetType().Name == type);
    }

    public partial class Object
    {

        // A copy of the object's whole hierarchy, put under parent at the original's local position; references
        // inside the copied hierarchy point into the copy. Its behaviours wake once the copy is complete.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("only GameObjects and components can be instantiated");
            var map = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            foreach (var c in copy.GetComponentsInChildren<Component>(true))
                if (!(c is Transform)) Engine.Added(c);
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags };
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (!source.activeSelf) copy.SetActive(false);
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.rotation = source.transform.rotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || !c) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                clone.name = copy.name;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform) CopyHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        // Lists and arrays are copied, not shared; the engine's own bookkeeping on MonoBehaviour is not.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                if (t != typeof(MonoBehaviour))
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copiedArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copiedArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copiedArray;
                case System.Collections.IList list:
                    var copiedList = (System.Collections.IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) copiedList.Add(CopyValue(item, map));
                    return copiedList;
                default: return value;
            }
        }
    }
}
