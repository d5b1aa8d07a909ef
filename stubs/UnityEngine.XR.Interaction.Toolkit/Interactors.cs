// Stand-in for the XR Interaction Toolkit's interactors: the player's hands. There are no
// controllers here, so the host plays them through plain members: Hover, Select, PointAt,
// MovePokePoint, and the button readers' SetPerformed.
using System.Collections.Generic;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public interface IXRHoverInteractor
    {
    }

    public interface IXRSelectInteractor
    {
    }

    public abstract class XRBaseInteractor : MonoBehaviour, IXRHoverInteractor, IXRSelectInteractor
    {
        XRBaseInteractable m_Hovered;
        XRBaseInteractable m_Selected;

        public Transform attachTransform;
        public bool allowSelect = true;

        public bool hasSelection => m_Selected != null;

        internal Transform AttachPoint => attachTransform != null ? attachTransform : transform;

        // The host: the hand starts hovering this interactable, ending any other hover (null ends it).
        public void Hover(XRBaseInteractable interactable)
        {
            if (m_Hovered == interactable)
                return;
            var previous = m_Hovered;
            m_Hovered = null;
            if (previous != null)
                previous.HoverExit(this);
            if (interactable != null && interactable.isActiveAndEnabled)
            {
                m_Hovered = interactable;
                interactable.HoverEnter(this);
            }
        }

        // The host: the hand takes hold of this interactable, letting go of any other (null lets
        // go). Refused, as by the toolkit, while selecting isn't allowed or the interactable says
        // no; returns whether the hand holds it.
        public bool Select(XRBaseInteractable interactable)
        {
            if (m_Selected != null && m_Selected != interactable)
            {
                var previous = m_Selected;
                m_Selected = null;
                previous.SelectExit(this);
            }
            if (interactable == null || m_Selected == interactable)
                return m_Selected != null;
            if (!allowSelect || !interactable.IsSelectableBy(this))
                return false;
            m_Selected = interactable;
            interactable.SelectEnter(this);
            return true;
        }
    }

    public abstract class XRBaseInputInteractor : XRBaseInteractor
    {
        public XRInputButtonReader selectInput = new XRInputButtonReader();
        public XRInputButtonReader activateInput = new XRInputButtonReader();
    }

    // A hand that reaches near objects and points a ray at far ones.
    public class NearFarInteractor : XRBaseInputInteractor
    {
        XRBaseInteractable m_Target;

        // The host: what the hand's ray points at (null for nothing); pointing at it hovers it.
        public void PointAt(XRBaseInteractable target)
        {
            m_Target = target;
            Hover(target);
        }

        public void GetValidTargets(List<IXRInteractable> targets)
        {
            if (m_Target != null && m_Target.isActiveAndEnabled)
                targets.Add(m_Target);
        }
    }

    // The fingertip that presses buttons; its point is the attach transform.
    public class XRPokeInteractor : XRBaseInteractor
    {
        // The host: puts the fingertip at a world position.
        public void MovePokePoint(Vector3 position) => AttachPoint.position = position;
    }
}
