// Stand-in for the game's item displays (RoR2.ItemDisplayRuleSet & co), which can't be had here: the types, and the
// game's rule sets and display prefabs, put in the Addressables catalogue as soon as the game's code is loaded.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RoR2
{
    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
    }

    public partial struct KeyAssetRuleGroup
    {
        public DisplayRuleGroup displayRuleGroup;
    }

    public partial struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public partial struct ItemDisplayRule
    {
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
    }

    internal static class GameItemDisplays
    {
        // Rule set address -> its rule groups -> each rule's display prefab address ("" for a rule that shows no
        // prefab, such as a limb mask).
        private static readonly (string Address, string[][] Groups)[] ruleSets =
        {
            ("RoR2/Base/Commando/idrsCommando.asset", new[]
            {
                new[] { "RoR2/Base/Mushroom/DisplayMushroom.prefab" },
                new[] { "RoR2/Base/Syringe/DisplaySyringeCluster.prefab", "RoR2/Base/Syringe/DisplaySyringeCluster.prefab" },
            }),
            ("RoR2/Base/Huntress/idrsHuntress.asset", new[]
            {
                new[] { "RoR2/Base/Mushroom/DisplayMushroom.prefab" },
                new[] { "RoR2/Base/Hoof/DisplayHoof.prefab", "" },
            }),
        };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            foreach (var set in ruleSets)
            {
                Addressables.Register(set.Address, () =>
                {
                    var ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                    ruleSet.name = set.Address;
                    ruleSet.keyAssetRuleGroups = set.Groups.Select(group => new KeyAssetRuleGroup
                    {
                        displayRuleGroup = new DisplayRuleGroup { rules = group.Select(prefab => new ItemDisplayRule { followerPrefabAddress = new AssetReferenceGameObject(prefab) }).ToArray() },
                    }).ToArray();
                    return ruleSet;
                });
                foreach (string prefab in set.Groups.SelectMany(g => g).Where(p => p != ""))
                    Addressables.Register(prefab, () => new GameObject(System.IO.Path.GetFileNameWithoutExtension(prefab)));
            }
        }
    }
}
