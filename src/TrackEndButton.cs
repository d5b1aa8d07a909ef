/*
 * Raises Pressed when a VR controller activates the button through one of three routes: pulling
 * the activate input while hovering, a select on the required XRSimpleInteractable, or, with
 * pressOnTouch, a poke point coming within touchDistance of the button's colliders. All three
 * routes go through Press, which applies one cooldown on unscaled time, so a single gesture
 * counted by two routes fires once. Hover events set a target scale that Update eases toward each
 * frame, multiplying the scale captured in Awake.
 */
using System;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    [RequireComponent(typeof(XRSimpleInteractable))]
    public class TrackEndButton : MonoBehaviour
    {
        [Tooltip("Scale multiplier while a controller is hovering the button. Use 1 for poke buttons, since growing moves the surface toward the finger and can re-trigger the poke.")]
        public float hoverScale = 1.3f;

        [Header("Touch")]
        [Tooltip("Press when a controller's poke point touches the button. This checks the fingertip directly, so the hand's ray or grab can't claim the button first and block the poke.")]
        public bool pressOnTouch;

        [Tooltip("Minimum time between presses, in seconds. Stops one touch from counting twice (poke jitter, or poke and grab firing together).")]
        [Min(0f)]
        public float pressCooldown = 0.4f;

        [Tooltip("The poke point counts as touching within this distance of the button's collider, in meters.")]
        [Min(0f)]
        public float touchDistance = 0.003f;

        [Tooltip("After a touch, the poke point must pull back this far before the button can be touched again, in meters.")]
        [Min(0f)]
        public float releaseDistance = 0.02f;

        public event Action Pressed;

        XRSimpleInteractable m_Interactable;

        /// <summary>
        /// Poke interactors in the scene, refreshed by CheckTouch at most once per unscaled second
        /// instead of being searched every frame.
        /// </summary>
        XRPokeInteractor[] m_Pokers = new XRPokeInteractor[0];
        Collider[] m_Colliders;
        /// <summary>
        /// True when the next touch may press. A touch clears it and it is set again only after the
        /// poke point pulls back to releaseDistance, so a finger resting on the button presses
        /// once.
        /// </summary>
        bool m_TouchArmed = true;
        float m_NextPokerSearch;

        float m_ScaleTarget = 1f;
        float m_Scale = 1f;
        /// <summary>
        /// Captured in Awake. Update rewrites localScale from it every frame, so changes made to
        /// localScale elsewhere while enabled are overwritten.
        /// </summary>
        Vector3 m_BaseScale;

        /// <summary>
        /// Negative infinity lets the first press pass the cooldown check.
        /// </summary>
        float m_LastPressTime = float.NegativeInfinity;

        void Awake()
        {
            m_Interactable = GetComponent<XRSimpleInteractable>();
            m_Colliders = GetComponentsInChildren<Collider>();
            m_BaseScale = transform.localScale;
        }

        void OnEnable()
        {
            m_Interactable.selectEntered.AddListener(OnSelectEntered);
            m_Interactable.hoverEntered.AddListener(OnHoverEntered);
            m_Interactable.hoverExited.AddListener(OnHoverExited);
        }

        void OnDisable()
        {
            m_Interactable.selectEntered.RemoveListener(OnSelectEntered);
            m_Interactable.hoverEntered.RemoveListener(OnHoverEntered);
            m_Interactable.hoverExited.RemoveListener(OnHoverExited);

            // Resetting here keeps a button disabled mid-hover from staying enlarged or resuming
            // from the old scale when re-enabled.
            m_ScaleTarget = m_Scale = 1f;
            transform.localScale = m_BaseScale;
        }

        void Update()
        {
            // The scale moves 4 units per second, so growing from 1 to the default 1.3 takes 0.075
            // s.
            m_Scale = Mathf.MoveTowards(m_Scale, m_ScaleTarget, Time.deltaTime * 4f);
            transform.localScale = m_BaseScale * m_Scale;

            if (TriggerPulledWhileHovering())
                Press();

            if (pressOnTouch)
                CheckTouch();
        }

        void CheckTouch()
        {
            // m_NextPokerSearch starts at 0, so the first call searches at once.
            if (Time.unscaledTime >= m_NextPokerSearch)
            {
                m_Pokers = FindObjectsByType<XRPokeInteractor>();
                m_NextPokerSearch = Time.unscaledTime + 1f;
            }

            var distance = float.PositiveInfinity;
            foreach (var poker in m_Pokers)
            {
                if (poker == null || !poker.isActiveAndEnabled)
                    continue;

                var point = poker.attachTransform != null ? poker.attachTransform.position : poker.transform.position;
                foreach (var collider in m_Colliders)
                {
                    if (collider == null || !collider.enabled)
                        continue;
                    // Keeps the smallest gap over every active poker and enabled collider.
                    // ClosestPoint returns the point itself when it lies inside the collider,
                    // giving a distance of 0.
                    distance = Mathf.Min(distance, Vector3.Distance(collider.ClosestPoint(point), point));
                }
            }

            // Hysteresis with the defaults: press at 3 mm or closer, re-arm at 20 mm or farther,
            // and between them nothing changes. With no pokers the distance stays infinite, so a
            // disarmed button re-arms. The touch disarms even when Press then rejects it for
            // cooldown.
            if (m_TouchArmed && distance <= touchDistance)
            {
                m_TouchArmed = false;
                Press();
            }
            else if (!m_TouchArmed && distance >= releaseDistance)
            {
                m_TouchArmed = true;
            }
        }

        void Press()
        {
            var time = Time.unscaledTime;
            // Measured from the last accepted press only. With 0.4 s, presses at 1.0 s and 1.3 s
            // count once, and one at 1.45 s counts again.
            if (time - m_LastPressTime < pressCooldown)
                return;

            m_LastPressTime = time;
            Pressed?.Invoke();
        }

        bool TriggerPulledWhileHovering()
        {
            if (!m_Interactable.isHovered)
                return false;

            var hovering = m_Interactable.interactorsHovering;
            for (var i = 0; i < hovering.Count; i++)
            {
                // Only input interactors with an activate action count. ReadWasPerformedThisFrame
                // is true only on the frame the action performs, so a held trigger presses once.
                if (hovering[i] is XRBaseInputInteractor input && input.activateInput != null
                    && input.activateInput.ReadWasPerformedThisFrame())
                {
                    return true;
                }
            }
            return false;
        }

        void OnSelectEntered(SelectEnterEventArgs args)
        {
            // When pressOnTouch is on, CheckTouch already handles pokes, so a poke select is
            // ignored here.
            if (pressOnTouch && args.interactorObject is XRPokeInteractor)
                return;

            Press();
        }

        void OnHoverEntered(HoverEnterEventArgs args) => m_ScaleTarget = hoverScale;

        /// <summary>
        /// Another interactor may still be hovering, so the scale returns to 1 only when none
        /// remain.
        /// </summary>
        void OnHoverExited(HoverExitEventArgs args) => m_ScaleTarget = m_Interactable.isHovered ? hoverScale : 1f;
    }
}
