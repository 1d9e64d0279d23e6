using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.VRMK;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Camerium;

/// <summary>
/// Keeps your own head visible in the camera. The avatar's meshes that use the head bone subtree
/// (and its shadow-only body meshes) are copied onto a cloned skeleton of that subtree, on the
/// camera's layer. The clones follow the real bones every frame, but the head clone keeps the
/// head's rest scale, so the copy stays full size while the game shrinks the real head.
/// </summary>
public static class HeadMirror
{
    private static readonly List<(SkinnedMeshRenderer orig, SkinnedMeshRenderer mine, bool usesHead)> _pairs = new();
    /// <summary>
    /// Keyed by the native object pointer, so a lookup finds the same bone whatever managed wrapper
    /// a call returns. Holds every bone of the head subtree, head included.
    /// </summary>
    private static readonly Dictionary<nint, Transform> _proxyOf = new();   // orig bone -> skeleton proxy (a clone of the bone)
    /// <summary>
    /// Index 0 is always the head proxy, because Build makes it before any child. SyncBones relies
    /// on that to skip its scale.
    /// </summary>
    private static readonly List<(Transform orig, Transform clone)> _proxyList = new();
    private static Avatar _avatar;
    private static Transform _head, _proxyHead;
    private static Vector3 _headRestScale = Vector3.one;
    private static float _nextCheck, _nextLog;
    private static int _layer = -1;
    private static bool _shrunk;

    private static Settings S => Core.S;

    /// <summary>Called every frame from Core's LateUpdate, before the camera renders.</summary>
    public static void Update(int layer)
    {
        // The copies are hidden but kept, so turning the option back on needs no rebuild.
        if (!S.ShowOwnHead || layer < 0 || S.Mode == CamMode.Headcam)
        {
            SetVisible(false);
            return;
        }

        // the local avatar, via BoneLib
        Avatar av = null;
        // A failing read leaves av null, which tears the copy down instead of throwing every
        // frame.
        try { av = Player.Avatar; } catch { }
        if (av == null) { Clear(); return; }

        // rebuild when the avatar or layer changes, when the copied original is gone, or
        // retry every 2s while nothing was copied
        bool broken = _pairs.Count > 0 && (_pairs[0].orig == null || _head == null);
        // A built copy is not rebuilt on the 2 s timer. The timer only retries while nothing was
        // copied.
        if (av != _avatar || layer != _layer || broken || (Time.unscaledTime > _nextCheck && _pairs.Count == 0))
        {
            // Set before Build, so a Build that throws waits 2 s before the next try.
            _nextCheck = Time.unscaledTime + 2f;
            Clear();
            _avatar = av; _layer = layer;
            try { Build(av); }
            catch (System.Exception ex) { Core.Log.Warning("Head copy failed: " + ex); }
        }
        Sync();
    }

    /// <summary>Mirrors the final bone pose onto the skeleton clones once more, late in the frame.</summary>
    public static void LateSync() { try { if (_pairs.Count > 0 && S.ShowOwnHead && S.Mode != CamMode.Headcam) SyncBones(); } catch { } }

    private static void Build(Avatar av)
    {
        var anim = av.animator;
        _head = anim != null ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        if (_head == null) { Core.Log.Warning("Head copy: avatar " + av.name + " has no head bone"); return; }

        // A ratio below 0.5 counts as shrunk. Example: a head lossy scale of (0.01,0.01,0.01)
        // under a parent of (1,1,1) gives 0.01.
        float shrink = HeadScaleRatio();             // head bone over its parent, in absolute lossy scale
        _shrunk = shrink < 0.5f;                     // and the check re-runs in SyncBones
        if (!_shrunk) _headRestScale = _head.localScale;
        else _headRestScale = GuessRestScale();            // shrunk: never use the squashed scale as the rest; healed in SyncBones when it reads normal

        // skeleton proxies first: the real head-bone subtree cloned with the same names and
        // poses. The copy rigs on the clones, not on the real bones, so the head clone can keep
        // _headRestScale whatever the real head does.
        _proxyHead = MakeProxy(_head, _head.parent, true);
        BuildProxyChildren(_head, _proxyHead);

        int copied = 0, bodyPair = 0;
        var all = av.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var src = all[i];
            // The prefix check keeps earlier copies out of the source list. Destroy from Clear
            // only takes effect at frame end, so copies from the last build can still be found
            // here.
            if (src == null || src.sharedMesh == null || src.gameObject.name.StartsWith("Camerium_")) continue;
            var bones = src.bones;
            bool usesHead = false;
            if (bones != null) foreach (var b in bones) if (b != null && _proxyOf.ContainsKey(b.Pointer)) { usesHead = true; break; }
            bool body = src.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            if (!usesHead && !body) continue;   // unrelated meshes stay out of the rig

            var go = new GameObject("Camerium_AvatarCopy_" + src.name) { layer = _layer };
            // Same parent and local pose as the original. Bones outside the head subtree stay the
            // real ones, so the copy lines up with the original.
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;

            var mine = go.AddComponent<SkinnedMeshRenderer>();
            mine.sharedMesh = src.sharedMesh;
            mine.sharedMaterials = src.sharedMaterials;
            mine.rootBone = Remap(src.rootBone);
            if (bones != null)
            {
                var nb = new Il2CppReferenceArray<Transform>(bones.Length);
                for (int k = 0; k < bones.Length; k++) nb[k] = Remap(bones[k]);
                mine.bones = nb;
            }
            mine.localBounds = src.localBounds;      // keep the original's bounds as-is
            mine.updateWhenOffscreen = true;         // bone-follower: must skin even when the real one is offscreen
            // Shadows come only from the original.
            mine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mine.receiveShadows = src.receiveShadows;
            _pairs.Add((src, mine, usesHead));
            copied++; if (usesHead && !body) bodyPair++;
        }
        Core.Log.Msg($"Camera head fix for {av.name}: head bone {_head.name} size ratio {shrink:0.000} ({(_shrunk ? "SHRUNK by the game" : "normal")}), " +
                     $"{_proxyList.Count} head bones rebuilt, {copied} meshes copied ({bodyPair} body/neck).");
    }

    /// <summary>The skeleton clone of a real bone, or the bone itself (bones outside the
    /// head rig keep the originally bound bones).</summary>
    private static Transform Remap(Transform t) => t == null ? null : (_proxyOf.TryGetValue(t.Pointer, out var p) ? p : t);

    private static Transform MakeProxy(Transform orig, Transform parent, bool isHead)
    {
        var go = new GameObject("Camerium_Bone_" + orig.name);
        // parent BEFORE the local pose, so the local values are taken as they are
        go.transform.SetParent(parent, false);
        go.transform.localPosition = orig.localPosition;
        go.transform.localRotation = orig.localRotation;
        // the head proxy keeps its rest scale, not the real head's squashed one
        go.transform.localScale = isHead ? _headRestScale : orig.localScale;
        // Registered before its children are made. Remap and the usesHead test then see every bone
        // of the subtree.
        _proxyOf[orig.Pointer] = go.transform;
        _proxyList.Add((orig, go.transform));
        return go.transform;
    }

    private static void BuildProxyChildren(Transform orig, Transform proxy)
    {
        for (int i = 0; i < orig.childCount; i++)
        {
            var ch = orig.GetChild(i);
            if (ch == null || ch.name.StartsWith("Camerium_")) continue;
            var pc = MakeProxy(ch, proxy, false);
            BuildProxyChildren(ch, pc);
        }
    }

    /// <summary>Head bone world scale as a fraction of its parent's. ~1 normal, small when shrunk.</summary>
    private static float HeadScaleRatio()
    {
        if (_head == null) return 1f;
        float hs = _head.lossyScale.magnitude;
        float ps = _head.parent != null ? _head.parent.lossyScale.magnitude : 1f;
        // A parent scale near zero returns 1, which counts as not shrunk, instead of dividing by
        // it.
        return ps > 1e-6f ? hs / ps : 1f;
    }

    /// <summary>A guessed local scale when the only reading is the squashed head.
    /// Healed in SyncBones when the head reads normal, so this is never permanent.</summary>
    private static Vector3 GuessRestScale() => Vector3.one;

    private static void SyncBones()
    {
        // real head bones -> skeleton clones (position, rotation, scale); head scale is held below
        for (int i = 0; i < _proxyList.Count; i++)
        {
            var (o, p) = _proxyList[i];
            if (o == null || p == null) continue;
            p.localPosition = o.localPosition;
            p.localRotation = o.localRotation;
            // i > 0 leaves out the head proxy, whose scale is set from _headRestScale below
            // instead of the real head's.
            if (i > 0) p.localScale = o.localScale;
        }

        // head scale: the squashed reading is not trusted; the rest scale updates only while the head reads normal
        float shrinkNow = HeadScaleRatio();
        // The rest scale is taken only from a normal reading. After a later shrink, the head proxy
        // keeps the last full-size scale.
        if (shrinkNow >= 0.5f) { _headRestScale = _head.localScale; _shrunk = false; }
        else _shrunk = true;
        if (_proxyHead != null) _proxyHead.localScale = _headRestScale;
    }

    private static void Sync()
    {
        if (_head == null) return;
        SyncBones();

        for (int i = 0; i < _pairs.Count; i++)
        {
            var (orig, mine, usesHead) = _pairs[i];
            if (orig == null || mine == null) continue;
            bool body = orig.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            // Copies of shadow-only originals follow the original's active state. Head-rig copies
            // show only while the head reads as shrunk.
            bool vis = orig.gameObject.activeInHierarchy && orig.enabled && (body || (usesHead && _shrunk));
            if (mine.enabled != vis) mine.enabled = vis;
            if (!vis) continue;

            // materials only when the slot count changed
            if (mine.sharedMaterials.Length != orig.sharedMaterials.Length) mine.sharedMaterials = orig.sharedMaterials;

            // blendshapes only where a weight actually changed
            var mesh = orig.sharedMesh;
            int shapes = mesh != null ? mesh.blendShapeCount : 0;
            for (int k = 0; k < shapes; k++)
            {
                float w = orig.GetBlendShapeWeight(k);
                if (mine.GetBlendShapeWeight(k) != w) mine.SetBlendShapeWeight(k, w);
            }
        }
        // The next log time moves 9999 s ahead, so this prints once and then not again for almost
        // three hours.
        if (Time.unscaledTime > _nextLog && _shrunk) { _nextLog = Time.unscaledTime + 9999f; Core.Log.Msg("Head fix active: the game is shrinking your head bone; the camera uses the full-size copy."); }
    }

    private static void SetVisible(bool on)
    {
        foreach (var (_, mine, _) in _pairs)
            if (mine != null && mine.enabled != on) mine.enabled = on;
    }

    public static void Clear()
    {
        // Copies sit under the avatar, not under the proxy skeleton, so each one is destroyed on
        // its own.
        foreach (var (_, mine, _) in _pairs) if (mine != null) UnityEngine.Object.Destroy(mine.gameObject);
        _pairs.Clear();
        // Destroying the head proxy takes every child proxy with it.
        if (_proxyHead != null) UnityEngine.Object.Destroy(_proxyHead.gameObject);
        _proxyHead = null; _proxyOf.Clear(); _proxyList.Clear();
        // A null _avatar makes the next Update rebuild.
        _head = null; _avatar = null;
    }
}
