// Stand-in for the game's startup (RoR2.RoR2Application and what it runs: the attribute scan, console variables,
// post-processing, content packs, system initializers, startup bundles, splash screen and intro), which can't be had
// here. It runs in the game's order and logs through Debug.Log what it did (frames taken, budgets and settings seen).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HG.Reflection;
using RoR2.ConVar;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Debug = UnityEngine.Debug;

namespace RoR2
{
    public partial class RoR2Application : MonoBehaviour
    {
        public static bool loadFinished { get; private set; }
        public static event Action onLoad;
        private int loadingFrames, loadingFramesDrawn;

        private void Awake() => DontDestroyOnLoad(gameObject);

        private void Start() => StartCoroutine(InitializeGameRoutine());

        // The loading screen: drawn on the frames the engine renders.
        private void Update()
        {
            if (loadFinished) return;
            loadingFrames++;
            if (OnDemandRendering.willCurrentFrameRender) loadingFramesDrawn++;
        }

        private IEnumerator InitializeGameRoutine()
        {
            SearchableAttribute.ScanAllAssemblies();
            Debug.Log($"Attribute scan: {SearchableAttribute.registeredCount} searchable attributes registered");
            yield return null;

            new GameObject("Console").AddComponent<Console>();
            MethodInfo loadAllConVars = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("RoR2BepInExPack.VanillaFixes.FixConVar")).FirstOrDefault(t => t != null)
                ?.GetMethod("LoadAllConVars", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (loadAllConVars != null) loadAllConVars.Invoke(null, null);
            else Console.instance.InitConVars();
            Console.instance.ExecuteUserConfig();
            Debug.Log($"Console: {Console.instance.conVarCount} console variables registered ({Console.instance.archiveConVarCount} archived)");
            yield return null;

            Debug.Log($"Post-processing: {PostProcessManager.instance.settingsTypes.Count} effect types");
            yield return null;

            int frame = Time.frameCount;
            yield return ContentManager.LoadContentPacks(null);
            Debug.Log($"Content packs loaded in {Time.frameCount - frame} frames: {string.Join(", ", ContentManager.allLoadedContentPacks.Select(p => p.identifier + " " + p.assetCount))}");

            yield return SystemInitializerAttribute.ExecuteCoroutine();

            yield return UnityEngine.AddressableAssets.Addressables.LoadStartupBundles();

            var splash = new GameObject("SplashScreen").AddComponent<SplashScreenController>();
            while (splash) yield return null;

            LogSettings("while loading");
            loadFinished = true;
            Debug.Log($"Loading finished after {loadingFrames} frames (loading screen drawn {loadingFramesDrawn} times)");
            onLoad?.Invoke();
            LogSettings("after loading");

            bool skipIntro = IntroCutsceneController.shouldSkip;
            Debug.Log("Loading scene: " + (skipIntro ? "title" : "intro"));
            if (!skipIntro) new GameObject("IntroCutscene").AddComponent<IntroCutsceneController>();
        }

        private static void LogSettings(string when)
        {
            Debug.Log($"Engine settings {when}: targetFrameRate {Application.targetFrameRate}, vSyncCount {QualitySettings.vSyncCount}, "
                + $"fps_max reads {SettingsConVars.cvFpsMax.GetString()}, vsync_count reads {SettingsConVars.cvVSyncCount.GetString()}, "
                + $"renderFrameInterval {OnDemandRendering.renderFrameInterval}, asyncUploadTimeSlice {QualitySettings.asyncUploadTimeSlice}, "
                + $"asyncUploadBufferSize {QualitySettings.asyncUploadBufferSize}, splash_skip {SplashScreenController.cvSplashSkip.GetString()}, "
                + $"intro_skip {IntroCutsceneController.cvIntroSkip.GetString()}");
        }
    }

    // Runs every [SystemInitializer] method found by the attribute scan as a coroutine that hands the frame back
    // whenever FRAME_TIME_THRESHOLD_MS of it is used up.
    [AttributeUsage(AttributeTargets.Method)]
    public partial class SystemInitializerAttribute : SearchableAttribute
    {
        private static long FRAME_TIME_THRESHOLD_MS = 22;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static IEnumerator ExecuteCoroutine()
        {
            // Methods run in scan order. The game's SystemInitializerAttribute can also list
            // dependency types and orders the methods by them, which this stub ignores.
            var methods = GetInstances<SystemInitializerAttribute>().Select(a => a.target).OfType<MethodInfo>().ToList();
            long budget = FRAME_TIME_THRESHOLD_MS;
            int frames = 1;
            var watch = Stopwatch.StartNew();
            foreach (MethodInfo method in methods)
            {
                method.Invoke(null, null);
                if (watch.ElapsedMilliseconds < FRAME_TIME_THRESHOLD_MS) continue;
                yield return null;
                frames++;
                watch.Restart();
            }
            Debug.Log($"System initializers: {methods.Count} ran in {frames} frames (frame budget {budget} ms)");
        }
    }

    // Catalogs the initializers build from the loaded content: each indexes its assets by name.
    public static partial class BodyCatalog
    {
        public static Dictionary<string, int> indexByName = new Dictionary<string, int>();
        [SystemInitializer] private static void Init() => indexByName = ContentManager.Index("Body");
    }

    public static partial class BuffCatalog
    {
        public static Dictionary<string, int> indexByName = new Dictionary<string, int>();
        [SystemInitializer] private static void Init() => indexByName = ContentManager.Index("Buff");
    }

    public static partial class SurvivorCatalog
    {
        public static Dictionary<string, int> indexByName = new Dictionary<string, int>();
        [SystemInitializer] private static void Init() => indexByName = ContentManager.Index("Survivor");
    }

    // The publisher's logos, shown for a few seconds unless splash_skip is set; Finish ends it.
    public partial class SplashScreenController : MonoBehaviour
    {
        public static readonly BoolConVar cvSplashSkip = new BoolConVar("splash_skip", ConVarFlags.Archive, "0", "Whether or not to skip the splash screen.");
        private const float Duration = 2f;
        private float age;
        private int frames;
        private bool finished;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (cvSplashSkip.value) Finish();
        }

        private void Update()
        {
            if (finished) return;
            frames++;
            age += Time.unscaledDeltaTime;
            if (age >= Duration) Finish();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Finish()
        {
            if (finished) return;
            finished = true;
            Debug.Log($"Splash screen finished after {frames} frames");
            Destroy(gameObject);
        }
    }

    // The intro cutscene played after loading unless shouldSkip; then the title.
    public partial class IntroCutsceneController : MonoBehaviour
    {
        public static readonly BoolConVar cvIntroSkip = new BoolConVar("intro_skip", ConVarFlags.Archive, "0", "Whether or not to skip the opening cutscene.");
        private const float Duration = 3f;
        private float age;
        private int frames;

        public static bool shouldSkip { [MethodImpl(MethodImplOptions.NoInlining)] get => cvIntroSkip.value; }

        private void Update()
        {
            frames++;
            age += Time.unscaledDeltaTime;
            if (age < Duration) return;
            Debug.Log($"Intro cutscene finished after {frames} frames; loading scene: title");
            Destroy(gameObject);
        }
    }
}

namespace RoR2.ContentManagement
{
    public sealed partial class ContentPack
    {
        public string identifier;
        public readonly List<string> assets = new List<string>();
        public int assetCount => assets.Count;
    }

    public static partial class ContentManager
    {
        // The game's content: each pack's assets, named "<Kind>.<Name>".
        private static readonly (string identifier, string[] assets)[] gameContent =
        {
            ("RoR2.BaseContent", new[] { "Body.Commando", "Body.Huntress", "Body.Engi", "Buff.Slow", "Buff.Bleeding", "Survivor.Commando", "Survivor.Huntress", "Survivor.Engi", "Effect.MuzzleflashCommando", "Effect.OmniExplosionVFX", "Projectile.CommandoGrenadeProjectile" }),
            ("RoR2.RoR2Content", new[] { "Body.Beetle", "Body.Lemurian", "Body.Wisp", "Body.Golem", "Body.Jellyfish", "Body.Titan", "Buff.Cloak", "Buff.Warbanner", "Buff.OnFire", "Buff.Poisoned", "Survivor.Mage", "Survivor.Merc", "Survivor.Toolbot", "Survivor.Treebot", "Survivor.Loader", "Survivor.Croco", "Survivor.Captain", "Effect.WispDeathEffect", "Projectile.LemurianBigFireball" }),
            ("RoR2.DLC1Content", new[] { "Body.VoidJailer", "Body.Larva", "Body.Gup", "Buff.Fracture", "Buff.VoidFog", "Survivor.Railgunner", "Survivor.VoidSurvivor" }),
        };
        private static readonly List<ContentPack> loadedContentPacks = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => loadedContentPacks;

        // Loads every content pack, one asset per step, giving up a frame after each.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator LoadContentPacks(IProgress<float> progressReceiver)
        {
            loadedContentPacks.Clear();
            int total = gameContent.Sum(c => c.assets.Length), done = 0;
            foreach (var (identifier, assets) in gameContent)
            {
                var pack = new ContentPack { identifier = identifier };
                yield return LoadStaticContent(pack, assets, () => progressReceiver?.Report((float)++done / total));
                loadedContentPacks.Add(pack);
                yield return null;
            }
        }

        private static IEnumerator LoadStaticContent(ContentPack pack, string[] assets, Action stepDone)
        {
            foreach (string asset in assets)
            {
                pack.assets.Add(asset);
                stepDone();
                yield return null;
            }
        }

        // Index by name of the loaded assets of one kind, in name order.
        internal static Dictionary<string, int> Index(string kind)
        {
            var names = loadedContentPacks.SelectMany(p => p.assets).Where(a => a.StartsWith(kind + ".")).OrderBy(a => a, StringComparer.Ordinal);
            var index = new Dictionary<string, int>();
            foreach (string name in names) index[name.Substring(kind.Length + 1)] = index.Count;
            return index;
        }
    }
}

namespace RoR2.PostProcess
{
    // The game's own post-processing effect, found by the post-processing library at startup.
    [PostProcess("RoR2/RampFog")]
    public sealed partial class RampFog : PostProcessEffectSettings { }
}
