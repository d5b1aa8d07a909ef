// Stand-in for the XR Interaction Toolkit's grab transformer: a component that adjusts the pose a
// grabbed XRGrabInteractable on the same object is about to take.
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    public abstract class XRBaseGrabTransformer : MonoBehaviour
    {
        public abstract void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase, ref Pose targetPose, ref Vector3 localScale);
    }
}
