using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace RiskOfFrames
{
    // A config toggle for a startup optimization done by the early patcher (RiskOfFrames.Early); a change takes effect
    // at the next launch.
    internal sealed class EarlyFeature : Feature
    {
        private readonly string name, description;
        private readonly bool defaultOn;
        public EarlyFeature(string name, string description, bool defaultOn = true)
        {
            this.name = name;
            this.description = description;
            this.defaultOn = defaultOn;
        }
        public override string Name => name;
        public override string Description => description;
        public override bool DefaultOn => defaultOn;

        public override void Install(Harmony harmony)
        {
            // Without the patcher's assembly loaded these toggles do nothing; say so.
            bool loaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RiskOfFrames.Early");
            // Disable marks the toggle unavailable, so the log reports it as not applicable
            // instead of on.
            if (!loaded) Disable("RiskOfFrames.Early patcher not installed");
        }
    }
}
