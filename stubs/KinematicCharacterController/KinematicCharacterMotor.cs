// Stand-in for the KinematicCharacterController library: the motor's forced unground timer (read by CharacterMotor).
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float mustUngroundTimer;

        // While the timer runs the character does not snap to the ground; 0 clears it.
        public void ForceUnground(float time = 0.1f) => mustUngroundTimer = Mathf.Max(0f, time);

        private void FixedUpdate()
        {
            if (mustUngroundTimer > 0f)
            {
                mustUngroundTimer -= Time.fixedDeltaTime;
            }
        }
    }
}
