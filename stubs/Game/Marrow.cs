// Stand-in for the game's player types (Il2CppSLZ.Marrow, Il2CppSLZ.VRMK) as the Camerium mod
// calls them. Not the game's code: components whose state the stand-in rig and the host set.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour { }

    public class Hand : MonoBehaviour { }

    public class BaseController : MonoBehaviour
    {
        /// <summary>Grip as the game solved it this frame, 0..1.</summary>
        public float _solvedGrip;
        public float GripForce;
        public bool ThumbStickDown;
        public int HapticCount;

        public float GetGripForce() => GripForce;
        public bool GetThumbStick() => ThumbStickDown;
        public void HapticAction(float secondsFromNow, float duration, float frequency, float amplitude) => HapticCount++;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator { get; set; }
    }
}
