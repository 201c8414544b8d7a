// Stand-in for the game's character models and catalogs (RoR2), which can't be had here: a model finds its body at
// Start, item displays are instantiated under their parent, the effect and projectile catalogs hold their prefabs (built from the content at startup),
// and Generics' inverse kinematics moves a bone onto its target each LateUpdate.
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
        }

        // An item display: a copy of its prefab under the bone it follows.
        public partial struct ParentedPrefabDisplay
        {
            public GameObject instance;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ApplyInternal(GameObject prefab, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
            {
                instance = Instantiate(prefab, parent);
                instance.transform.localPosition = localPosition;
                instance.transform.rotation = localRotation;
                instance.transform.localScale = localScale;
            }
        }
    }

    // Members the culling reads on types other stand-ins hold.
    public partial class CharacterBody
    {
        public CharacterMaster master;
    }

    public partial class PlayerCharacterMasterController
    {
        public NetworkUser networkUser;
    }

    public partial class NetworkUser
    {
        // Set by the network layer on the user whose connection is this process's own.
        public bool isLocalPlayer { get; set; }
    }

    public partial class EffectDef
    {
        public GameObject prefab;
    }

    public static partial class EffectCatalog
    {
        private static EffectDef[] entries = new EffectDef[0];
        public static int effectCount => entries.Length;
        public static EffectDef GetEffectDef(EffectIndex effectIndex) => (uint)effectIndex < (uint)entries.Length ? entries[(int)effectIndex] : null;
        public static void SetEntries(EffectDef[] newEntries) => entries = newEntries;

        // Built at startup from the loaded content: each effect's prefab, an inactive template with its particles.
        [SystemInitializer] private static void Init() =>
            SetEntries(ContentManager.Index("Effect").Keys.Select(name => new EffectDef { prefab = Template(name) }).ToArray());

        internal static GameObject Template(string name)
        {
            var template = new GameObject(name);
            template.SetActive(false);
            var main = template.AddComponent<ParticleSystem>().main;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            return template;
        }
    }

    public static partial class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = new GameObject[0];
        public static int projectilePrefabCount => projectilePrefabs.Length;
        public static ProjectileController GetProjectilePrefabProjectileControllerComponent(int projectileIndex) =>
            (uint)projectileIndex < (uint)projectilePrefabs.Length ? projectilePrefabs[projectileIndex].GetComponent<ProjectileController>() : null;
        public static void SetProjectilePrefabs(GameObject[] newProjectilePrefabs) => projectilePrefabs = newProjectilePrefabs;

        // Built at startup from the loaded content: each projectile's inactive prefab, with its ghost's template.
        [SystemInitializer] private static void Init() =>
            SetProjectilePrefabs(ContentManager.Index("Projectile").Keys.Select(name =>
            {
                var prefab = new GameObject(name);
                prefab.SetActive(false);
                prefab.AddComponent<ProjectileController>().ghostPrefab = EffectCatalog.Template(name + "Ghost");
                return prefab;
            }).ToArray());
    }
}

namespace Generics.Dynamics
{
    public partial class InverseKinematics : MonoBehaviour
    {
        public Transform bone, target;

        // Solves a one-bone chain: the bone is put onto its target.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (bone && target) bone.position = target.position;
        }
    }
}
