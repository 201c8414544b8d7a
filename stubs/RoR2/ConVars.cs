// Stand-in for the game's console variables (RoR2.Console, RoR2.ConVar.*, SettingsConVars, AudioManager's volume),
// which can't be had here: registration of every static console variable, the user's saved settings (config.cfg),
// and the fps_max / vsync_count variables that set the engine's values, as the game's do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only two of the game's flags; the game's enum also has None, ExecuteOnServer,
    /// SenderMustBeServer and Cheat, with the same values for Archive and Engine.
    /// </summary>
    [Flags]
    public enum ConVarFlags { Archive = 4, Engine = 16 }

    // Marks a static method that returns more console variables (IEnumerable<BaseConVar>).
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ConVarProviderAttribute : Attribute { }

    public static partial class TextSerialization
    {
        public static bool TryParseInvariant(string s, out int result) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        public static bool TryParseInvariant(string s, out float result) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        public static string ToStringInvariant(int value) => value.ToString(CultureInfo.InvariantCulture);
        public static string ToStringInvariant(float value) => value.ToString(CultureInfo.InvariantCulture);
    }

    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private Dictionary<string, BaseConVar> allConVars = new Dictionary<string, BaseConVar>(StringComparer.InvariantCultureIgnoreCase);
        private List<BaseConVar> archiveConVars = new List<BaseConVar>();

        // The user's saved settings: one "name value" line per archived console variable.
        public static string configPath => Path.Combine(Application.dataPath, "Config", "config.cfg");

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterConVarInternal(BaseConVar conVar)
        {
            if (conVar == null) { Debug.LogWarning("Attempted to register null ConVar"); return; }
            allConVars[conVar.name] = conVar;
            if ((conVar.flags & ConVarFlags.Archive) != 0) archiveConVars.Add(conVar);
        }

        public BaseConVar FindConVar(string name) => allConVars.TryGetValue(name, out var conVar) ? conVar : null;
        public int conVarCount => allConVars.Count;
        public int archiveConVarCount => archiveConVars.Count;

        // The game's own registration (RoR2BepInExPack replaces it): every static console variable of the opted-in
        // assemblies, then engine variables take their value as default and the others their default.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void InitConVars()
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetCustomAttribute<HG.Reflection.SearchableAttribute.OptInAttribute>() != null))
                foreach (Type type in assembly.GetTypes())
                    foreach (FieldInfo field in type.GetFields(flags).Where(f => f.FieldType.IsSubclassOf(typeof(BaseConVar))))
                        RegisterConVarInternal((BaseConVar)field.GetValue(null));
            foreach (BaseConVar conVar in allConVars.Values)
            {
                if ((conVar.flags & ConVarFlags.Engine) != 0) conVar.defaultValue = conVar.GetString();
                else if (conVar.defaultValue != null) conVar.AttemptSetString(conVar.defaultValue);
            }
        }

        // Sets each console variable named in the user's config file.
        internal void ExecuteUserConfig()
        {
            if (!File.Exists(configPath)) return;
            foreach (string line in File.ReadAllLines(configPath))
            {
                string[] parts = line.Trim().TrimEnd(';').Split(new[] { ' ' }, 2);
                if (parts.Length == 2) FindConVar(parts[0])?.AttemptSetString(parts[1].Trim());
            }
        }
    }

    public static partial class SettingsConVars
    {
        public static readonly FpsMaxConVar cvFpsMax = new FpsMaxConVar("fps_max", ConVarFlags.Archive | ConVarFlags.Engine, "60", "Maximum FPS. -1 is unlimited.");
        public static readonly VSyncCountConVar cvVSyncCount = new VSyncCountConVar("vsync_count", ConVarFlags.Archive | ConVarFlags.Engine, "0", "Vsync count.");

        // fps_max is the engine's target frame rate.
        public sealed partial class FpsMaxConVar : BaseConVar
        {
            public FpsMaxConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void SetString(string newValue)
            {
                if (TextSerialization.TryParseInvariant(newValue, out int value)) Application.targetFrameRate = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string GetString() => TextSerialization.ToStringInvariant(Application.targetFrameRate);
        }

        // vsync_count is the engine's vSyncCount.
        public sealed partial class VSyncCountConVar : BaseConVar
        {
            public VSyncCountConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void SetString(string newValue)
            {
                if (TextSerialization.TryParseInvariant(newValue, out int value)) QualitySettings.vSyncCount = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string GetString() => TextSerialization.ToStringInvariant(QualitySettings.vSyncCount);
        }
    }

    public partial class AudioManager
    {
        public static readonly VolumeConVar cvVolumeMaster = new VolumeConVar("volume_master", ConVarFlags.Archive, "100", "The master volume of the game audio, from 0 to 100.");

        // Until the sound engine takes the value, it is kept as text in fallbackString.
        public sealed partial class VolumeConVar : BaseConVar
        {
            private string fallbackString;
            public VolumeConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }
            public override void SetString(string newValue)
            {
                if (TextSerialization.TryParseInvariant(newValue, out float value)) fallbackString = TextSerialization.ToStringInvariant(Mathf.Clamp(value, 0f, 100f));
            }
            public override string GetString() => fallbackString;
        }
    }
}

namespace RoR2.ConVar
{
    public abstract partial class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;

        /// <summary>
        /// The helpText argument is dropped here, while the game's BaseConVar keeps it in a
        /// helpText field for the console's help.
        /// </summary>
        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name;
            this.flags = flags;
            this.defaultValue = defaultValue;
        }

        public void AttemptSetString(string newValue)
        {
            try { SetString(newValue); }
            catch (Exception e) { Debug.LogWarning($"{name}: {e.Message}"); }
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public partial class BoolConVar : BaseConVar
    {
        public bool value { get; protected set; }
        public BoolConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }
        public override void SetString(string newValue)
        {
            if (TextSerialization.TryParseInvariant(newValue, out int number)) value = number != 0;
            else if (bool.TryParse(newValue, out bool flag)) value = flag;
        }
        public override string GetString() => value ? "1" : "0";
    }
}
