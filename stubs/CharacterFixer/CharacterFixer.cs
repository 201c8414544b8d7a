// Stand-in for the CharacterFixer mod, which can't be had here: a plugin whose Awake loads, one after another, the
// item display rule sets it fixes, and each rule's display prefab.
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine.AddressableAssets;

namespace CharacterFixer
{
    [BepInPlugin("CharacterFixer", "CharacterFixer", "1.0.0")]
    public partial class CharacterFixer : BaseUnityPlugin
    {
        private static readonly string[] ruleSetsFixed = { "RoR2/Base/Commando/idrsCommando.asset", "RoR2/Base/Huntress/idrsHuntress.asset" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            foreach (string address in ruleSetsFixed) LoadThing(address);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadThing(string thing)
        {
            ItemDisplayRuleSet ruleSet = Addressables.LoadAssetAsync<ItemDisplayRuleSet>(thing).WaitForCompletion();
            if (ruleSet == null) return;
            foreach (KeyAssetRuleGroup group in ruleSet.keyAssetRuleGroups)
                for (int i = 0; i < group.displayRuleGroup.rules.Length; i++)
                {
                    ref ItemDisplayRule rule = ref group.displayRuleGroup.rules[i];
                    if (rule.followerPrefab == null && rule.followerPrefabAddress != null && rule.followerPrefabAddress.RuntimeKeyIsValid())
                        rule.followerPrefab = rule.followerPrefabAddress.LoadAssetAsync().WaitForCompletion();
                }
        }
    }
}
