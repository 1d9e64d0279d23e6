// Stand-in for the game's player rig (the game's part, not its code): a head camera tagged
// MainCamera at eye height, two hands with their controllers, an avatar whose animator gives the
// humanoid bones where a standing person has them, a head mesh skinned to the head bone, and a
// RigManager with colliders. BoneLib.Player answers from it.
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.Marrow
{
    public class PlayerRig
    {
        public GameObject Root;
        public Camera Head;
        public Hand LeftHand, RightHand;
        public BaseController LeftController, RightController;
        public Avatar Avatar;
        public Transform HeadBone, Chest;

        public Hand HandOf(bool right) => right ? RightHand : LeftHand;
        public BaseController ControllerOf(bool right) => right ? RightController : LeftController;

        /// <summary>A person standing at the origin facing +Z, eyes at 1.65 m.</summary>
        public static PlayerRig Build()
        {
            var rig = new PlayerRig { Root = new GameObject("[RigManager (Blank)]") };
            var root = rig.Root.transform;
            rig.Root.AddComponent<RigManager>();

            var head = Child("Head", root, new Vector3(0f, 1.65f, 0f));
            head.gameObject.tag = "MainCamera";
            rig.Head = head.gameObject.AddComponent<Camera>();
            rig.Head.stereoTargetEye = StereoTargetEyeMask.Both;
            rig.Head.nearClipPlane = 0.01f;

            // The body the game collides with: torso and head boxes.
            Child("PhysTorso", root, new Vector3(0f, 1.0f, 0f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 1.2f, 0.25f);
            Child("PhysHead", root, new Vector3(0f, 1.62f, 0f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.25f, 0.22f);

            var avatarGo = Child("Avatar", root, Vector3.zero).gameObject;
            rig.Avatar = avatarGo.AddComponent<Avatar>();
            var anim = avatarGo.AddComponent<Animator>();
            rig.Avatar.animator = anim;
            var hips = Bone(anim, HumanBodyBones.Hips, avatarGo.transform, new Vector3(0f, 1.0f, 0f));
            var spine = Bone(anim, HumanBodyBones.Spine, hips, new Vector3(0f, 0.12f, 0f));
            var chest = Bone(anim, HumanBodyBones.Chest, spine, new Vector3(0f, 0.18f, 0f));
            var upper = Bone(anim, HumanBodyBones.UpperChest, chest, new Vector3(0f, 0.12f, 0f));
            var neck = Bone(anim, HumanBodyBones.Neck, upper, new Vector3(0f, 0.13f, 0f));
            rig.HeadBone = Bone(anim, HumanBodyBones.Head, neck, new Vector3(0f, 0.1f, 0f));
            Bone(anim, HumanBodyBones.LeftUpperArm, upper, new Vector3(-0.18f, 0.04f, 0f));
            Bone(anim, HumanBodyBones.RightUpperArm, upper, new Vector3(0.18f, 0.04f, 0f));
            rig.Chest = chest;

            // Hands held in front at waist height; each index finger points ahead.
            rig.LeftHand = MakeHand(rig, anim, false);
            rig.RightHand = MakeHand(rig, anim, true);

            // The head mesh, skinned to the head bone. The game shrinks the real head bone in first
            // person so the eye camera doesn't see the inside of the head.
            var face = Child("HeadMesh", avatarGo.transform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            face.sharedMesh = new Mesh { name = "Head", blendShapeCount = 2 };
            face.sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) };
            face.bones = new[] { rig.HeadBone };
            face.rootBone = rig.HeadBone;
            rig.HeadBone.localScale = Vector3.one * 0.01f;

            BoneLib.Player.RigManager = rig.Root.GetComponent<RigManager>();
            BoneLib.Player.Avatar = rig.Avatar;
            BoneLib.Player.LeftHand = rig.LeftHand;
            BoneLib.Player.RightHand = rig.RightHand;
            BoneLib.Player.LeftController = rig.LeftController;
            BoneLib.Player.RightController = rig.RightController;
            BoneLib.Player.Chest = rig.Chest;
            return rig;
        }

        static Hand MakeHand(PlayerRig rig, Animator anim, bool right)
        {
            float s = right ? 1f : -1f;
            var hand = Child(right ? "RightHand" : "LeftHand", rig.Root.transform, new Vector3(0.2f * s, 1.1f, 0.3f));
            var controller = Child(right ? "RightController" : "LeftController", rig.Root.transform, hand.localPosition).gameObject.AddComponent<BaseController>();
            if (right) rig.RightController = controller; else rig.LeftController = controller;
            var knuckle = Child(right ? "RightIndexProximal" : "LeftIndexProximal", hand, new Vector3(0f, 0f, 0.06f));
            Bone(anim, right ? HumanBodyBones.RightIndexDistal : HumanBodyBones.LeftIndexDistal, knuckle, new Vector3(0f, 0f, 0.045f));
            return hand.gameObject.AddComponent<Hand>();
        }

        static Transform Child(string name, Transform parent, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        static Transform Bone(Animator anim, HumanBodyBones bone, Transform parent, Vector3 localPos)
        {
            var t = Child(bone.ToString(), parent, localPos);
            anim.SetBoneTransform(bone, t);
            return t;
        }

        /// <summary>Moves the whole player by x, z metres.</summary>
        public void Walk(float x, float z) => Root.transform.position += new Vector3(x, 0f, z);

        /// <summary>Turns the whole player about the head by deg degrees (positive: to the right).</summary>
        public void Turn(float deg)
        {
            var pivot = Head.transform.position;
            var r = Quaternion.Euler(0f, deg, 0f);
            var t = Root.transform;
            t.SetPositionAndRotation(pivot + r * (t.position - pivot), r * t.rotation);
        }
    }
}
