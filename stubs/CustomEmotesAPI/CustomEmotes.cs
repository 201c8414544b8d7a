// Stand-in for the CustomEmotesAPI mod, which can't be had here: the per-bone constraints that make a model's bones
// follow the emote skeleton while an emote plays, and the bone mapper that switches a two-part character's animators.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EmoteConstraint : MonoBehaviour
{
    public bool constraintActive;
    public Transform originalBone, emoteBone;

    // Every frame, also while no emote plays.
    private void LateUpdate()
    {
        if (constraintActive && originalBone && emoteBone)
            originalBone.SetPositionAndRotation(emoteBone.position, emoteBone.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSource(Transform originalBone, Transform emoteBone)
    {
        this.originalBone = originalBone;
        this.emoteBone = emoteBone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateConstraints() => constraintActive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeactivateConstraints() => constraintActive = false;
}

public partial class CustomAnimationClip { }

// a1 is the model's own animator, a2 the emote skeleton's; a2 rests in its "none" state while nobody emotes.
public partial class BoneMapper : MonoBehaviour
{
    public Animator a1, a2;
    public SkinnedMeshRenderer smr2;
    public bool twopart, jank, ragdolling, oneFrameAnimatorLeeWay;
    public CustomAnimationClip currentClip;

    private void Update()
    {
        if (twopart) TwoPartThing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TwoPartThing()
    {
        if (!a2) return;
        var ik = a2.name == "loader" || !a2.transform.parent ? null : a2.transform.parent.GetComponent("InverseKinematics") as Behaviour;
        if (currentClip != null || !a2.GetCurrentAnimatorStateInfo(0).IsName("none"))
        {
            // An emote plays: the emote skeleton animates and poses the whole body.
            a2.enabled = true;
            if (ik) ik.enabled = false;
            return;
        }
        string modelName = smr2 && smr2.transform.parent ? smr2.transform.parent.gameObject.name : "";
        string a2Parent = a2.transform.parent ? a2.transform.parent.name : "";
        if (!ragdolling)
        {
            if (a1 && (modelName == "mdlCHEF" || a2Parent == "Bastian" || jank && a2Parent != "mdlAssassin")) a1.enabled = true;
            oneFrameAnimatorLeeWay = true;
        }
        a2.enabled = false;
        if (ik) ik.enabled = true;
    }
}
