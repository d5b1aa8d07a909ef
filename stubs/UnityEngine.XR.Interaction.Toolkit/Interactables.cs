// Stand-in for the XR Interaction Toolkit's interactables: what the hands hover, select and grab.
using System.Collections.Generic;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public interface IXRInteractable
    {
        Transform transform { get; }
    }

    public abstract class XRBaseInteractable : MonoBehaviour, IXRInteractable
    {
        public List<IXRHoverInteractor> interactorsHovering { get; } = new List<IXRHoverInteractor>();
        public List<IXRSelectInteractor> interactorsSelecting { get; } = new List<IXRSelectInteractor>();

        public HoverEnterEvent hoverEntered { get; } = new HoverEnterEvent();
        public HoverExitEvent hoverExited { get; } = new HoverExitEvent();
        public SelectEnterEvent selectEntered { get; } = new SelectEnterEvent();

        public bool isHovered => interactorsHovering.Count > 0;
        public bool isSelected => interactorsSelecting.Count > 0;

        public virtual bool IsSelectableBy(IXRSelectInteractor interactor) => isActiveAndEnabled;

        internal void HoverEnter(XRBaseInteractor interactor)
        {
            interactorsHovering.Add(interactor);
            // The hover arguments carry no interactor in this stub, unlike the toolkit, whose
            // hover event arguments name both the interactor and the interactable.
            hoverEntered.Invoke(new HoverEnterEventArgs());
        }

        internal void HoverExit(XRBaseInteractor interactor)
        {
            interactorsHovering.Remove(interactor);
            hoverExited.Invoke(new HoverExitEventArgs());
        }

        internal virtual void SelectEnter(XRBaseInteractor interactor)
        {
            interactorsSelecting.Add(interactor);
            // Only the interactor is filled in here; the toolkit's select arguments also name the
            // interactable.
            selectEntered.Invoke(new SelectEnterEventArgs { interactorObject = interactor });
        }

        /// <summary>
        /// Letting go raises no event in this stub, unlike the toolkit, whose interactables also
        /// have a selectExited event that fires then.
        /// </summary>
        internal void SelectExit(XRBaseInteractor interactor) => interactorsSelecting.Remove(interactor);

        // A disabled interactable is let go of and no longer hovered, as the toolkit does.
        protected virtual void OnDisable()
        {
            foreach (XRBaseInteractor interactor in interactorsSelecting.ToArray())
                interactor.Select(null);
            foreach (XRBaseInteractor interactor in interactorsHovering.ToArray())
                interactor.Hover(null);
        }
    }

    public class XRSimpleInteractable : XRBaseInteractable
    {
    }

    // Follows the hand that holds it, keeping the offset it was grabbed at. Each frame the pose
    // it would take goes through the grab transformers on the same object first.
    public class XRGrabInteractable : XRBaseInteractable
    {
        Vector3 m_PositionOffset;
        Quaternion m_RotationOffset;

        internal override void SelectEnter(XRBaseInteractor interactor)
        {
            var attach = interactor.AttachPoint;
            m_PositionOffset = attach.InverseTransformPoint(transform.position);
            m_RotationOffset = Quaternion.Inverse(attach.rotation) * transform.rotation;
            base.SelectEnter(interactor);
        }

        void Update()
        {
            if (!isSelected)
                return;
            var attach = ((XRBaseInteractor)interactorsSelecting[0]).AttachPoint;
            var pose = new Pose(attach.TransformPoint(m_PositionOffset), attach.rotation * m_RotationOffset);
            var scale = transform.localScale;
            foreach (var transformer in GetComponents<XRBaseGrabTransformer>())
                if (transformer.enabled)
                    transformer.Process(this, XRInteractionUpdateOrder.UpdatePhase.Dynamic, ref pose, ref scale);
            transform.SetPositionAndRotation(pose.position, pose.rotation);
            transform.localScale = scale;
        }
    }
}
