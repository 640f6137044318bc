/*
 * Stand-in for the character controller library: a motor that holds its velocity and grounding
 * and moves its character when told to.
 */
using UnityEngine;

namespace Il2CppKinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public Vector3 BaseVelocity { get; set; }
        public CharacterGroundingReport GroundingStatus;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }
    }
}
