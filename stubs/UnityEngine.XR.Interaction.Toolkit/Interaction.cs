// Stand-in for the XR Interaction Toolkit's events and update order. There is no interaction
// manager: the host hands in what the player's hands do through the interactors (see Interactors.cs).
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public static class XRInteractionUpdateOrder
    {
        public enum UpdatePhase
        {
            Dynamic,
        }
    }

    public sealed class HoverEnterEventArgs
    {
    }

    public sealed class HoverExitEventArgs
    {
    }

    public sealed class SelectEnterEventArgs
    {
        public IXRSelectInteractor interactorObject { get; internal set; }
    }

    public sealed class HoverEnterEvent : UnityEvent<HoverEnterEventArgs>
    {
    }

    public sealed class HoverExitEvent : UnityEvent<HoverExitEventArgs>
    {
    }

    public sealed class SelectEnterEvent : UnityEvent<SelectEnterEventArgs>
    {
    }
}
