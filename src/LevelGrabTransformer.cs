using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Keeps grabbed track pieces to the rules while the player moves them: a grabbed anchor's
    /// pose goes through the builder's segment limits, and a grabbed station stays level, turning
    /// only about the vertical. Works on the target pose before the object is moved, so the hand
    /// never drags a piece anywhere it would then snap back from.
    /// </summary>
    public class LevelGrabTransformer : XRBaseGrabTransformer
    {
        [Tooltip("The builder whose segment limits a grabbed anchor keeps to. Copies of the anchor template keep this reference.")]
        public TrackBuilder builder;

        public override void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase, ref Pose targetPose, ref Vector3 localScale)
        {
            // The station isn't one of the builder's points, so it is told apart by reference and
            // only leveled; without a builder there are no limits to keep, only the level.
            if (builder == null || transform == builder.station)
            {
                targetPose.rotation = Flatten(targetPose.rotation);
                return;
            }
            targetPose = builder.ConstrainAnchor(transform, targetPose);
        }

        /// <summary>
        /// The rotation with only its heading kept: forward laid level, up straight up. A forward
        /// pointing straight up or down has no heading of its own, so it takes the one its up axis
        /// gives, as though the nose had been pitched there without a bank: the back of a nose
        /// pointing up faces where it was headed.
        /// </summary>
        public static Quaternion Flatten(Quaternion rotation)
        {
            var forward = rotation * Vector3.forward;
            var heading = new Vector3(forward.x, 0f, forward.z);
            // Below about 0.06° from vertical the level part of forward is mostly float error.
            if (heading.sqrMagnitude < 1e-6f)
            {
                var up = rotation * Vector3.up;
                heading = forward.y > 0f ? new Vector3(-up.x, 0f, -up.z) : new Vector3(up.x, 0f, up.z);
            }
            // Only a broken rotation has neither; leaving it as it was is the least surprise.
            if (heading.sqrMagnitude < 1e-12f)
                return rotation;
            return Quaternion.LookRotation(heading.normalized, Vector3.up);
        }
    }
}
