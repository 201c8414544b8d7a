// Stand-in for the game's corpses (RoR2), which can't be had here: corpses over the corpse limit dissolve (fade by
// their dither model, then are destroyed) once off screen, or at once in Hard mode; ragdolls list their bones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class Corpse : MonoBehaviour
    {
        public enum DisposalMode { OutOfSight = 1 }

        private static readonly List<Corpse> instancesList = new List<Corpse>();
        // From the game's corpse limit setting.
        private static int maxCorpses = 25;
        private static DisposalMode disposalMode = DisposalMode.OutOfSight;
        public const float dissolveTime = 1f;

        public bool dissolve;
        public float lifeTime;
        private DitherModel ditherModel;
        // Set when the game itself started this corpse's fade, which it then drives each frame.
        private bool disposing;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        // The oldest corpses past the limit are disposed of: at once in Hard mode, once nothing of them is seen otherwise.
        private void Update()
        {
            if (disposing) { UpdateDissolve(); return; }
            if (dissolve || maxCorpses < 0 || instancesList.IndexOf(this) >= instancesList.Count - maxCorpses) return;
            if (disposalMode == DisposalMode.OutOfSight)
                foreach (var r in GetComponentsInChildren<Renderer>())
                    if (r.isVisible) return;
            GrabDitherController();
            dissolve = true;
            lifeTime = dissolveTime;
            disposing = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GrabDitherController() => ditherModel = GetComponentInChildren<DitherModel>();

        // Fades a dissolving corpse as its remaining lifeTime runs out, and destroys it at the end.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDissolve()
        {
            if (!dissolve) return;
            lifeTime -= Time.deltaTime;
            if (ditherModel) ditherModel.fade = Mathf.Clamp01(lifeTime / dissolveTime);
            if (lifeTime <= 0f) Destroy(gameObject);
        }
    }

    // How much of a model is drawn, 1 (all) to 0 (nothing).
    public partial class DitherModel : MonoBehaviour
    {
        public float fade = 1f;
    }

    public partial class RagdollController : MonoBehaviour
    {
        public Transform[] bones;
    }
}
