// Stand-in for Unity's post-processing library (Unity.Postprocessing.Runtime), which can't be had here: the manager
// that finds the effect settings classes at startup, the type listing it uses, and a few of the library's effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed partial class PostProcessAttribute : Attribute
    {
        public readonly string menuItem;
        public PostProcessAttribute(string menuItem) => this.menuItem = menuItem;
    }

    // Base of every effect's settings; the manager keeps one entry per concrete subclass marked [PostProcess].
    public abstract partial class PostProcessEffectSettings { }

    [PostProcess("Unity/Bloom")] public sealed partial class Bloom : PostProcessEffectSettings { }
    [PostProcess("Unity/Color Grading")] public sealed partial class ColorGrading : PostProcessEffectSettings { }
    [PostProcess("Unity/Vignette")] public sealed partial class Vignette : PostProcessEffectSettings { }
    [PostProcess("Unity/Ambient Occlusion")] public sealed partial class AmbientOcclusion : PostProcessEffectSettings { }

    public static partial class RuntimeUtilities
    {
        // Every type of every loaded assembly; assemblies whose types fail to load give what did load.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Type> GetAllAssemblyTypes()
        {
            var types = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { types.AddRange(assembly.GetTypes()); }
                catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null)); }
            }
            return types;
        }
    }

    public sealed partial class PostProcessManager
    {
        private static PostProcessManager s_Instance;
        public static PostProcessManager instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new PostProcessManager();
                    s_Instance.ReloadBaseTypes();
                }
                return s_Instance;
            }
        }

        public readonly Dictionary<Type, PostProcessAttribute> settingsTypes = new Dictionary<Type, PostProcessAttribute>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReloadBaseTypes()
        {
            settingsTypes.Clear();
            foreach (var type in RuntimeUtilities.GetAllAssemblyTypes())
            {
                if (!type.IsSubclassOf(typeof(PostProcessEffectSettings)) || type.IsAbstract) continue;
                var attribute = type.GetCustomAttribute<PostProcessAttribute>(false);
                if (attribute != null) settingsTypes[type] = attribute;
            }
        }
    }
}
