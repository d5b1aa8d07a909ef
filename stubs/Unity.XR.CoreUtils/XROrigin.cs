// Stand-in for Unity.XR.CoreUtils.XROrigin: the player's rig. Its camera is the headset, a child
// of the rig; the rig moves so the camera lands where it's asked to be.
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        public Camera Camera;

        // The camera's height above the rig's floor.
        public float CameraInOriginSpaceHeight => transform.InverseTransformPoint(Camera.transform.position).y;

        public void MoveCameraToWorldLocation(Vector3 desiredWorldLocation) =>
            transform.position += desiredWorldLocation - Camera.transform.position;

        // Turns the rig about its own position so its up is the given up, then about the camera
        // so the camera looks along the given forward (in the plane across that up).
        public void MatchOriginUpCameraForward(Vector3 destinationUp, Vector3 destinationForward)
        {
            transform.rotation = Quaternion.FromToRotation(transform.up, destinationUp) * transform.rotation;
            var forward = Vector3.ProjectOnPlane(Camera.transform.forward, destinationUp);
            var wanted = Vector3.ProjectOnPlane(destinationForward, destinationUp);
            if (forward.sqrMagnitude > 1e-8f && wanted.sqrMagnitude > 1e-8f)
                RotateAboutCamera(Quaternion.AngleAxis(Vector3.SignedAngle(forward, wanted, destinationUp), destinationUp));
        }

        void RotateAboutCamera(Quaternion rotation)
        {
            var pivot = Camera.transform.position;
            transform.SetPositionAndRotation(pivot + rotation * (transform.position - pivot), rotation * transform.rotation);
        }
    }
}
