/*
 * Turns a press of the required TrackEndButton into a ride start, or a run toggle when no ride is
 * set, and mirrors the train's running state in the button's shapes, label and cap. OnEnable
 * subscribes to the button's Pressed event and the train's RunningChanged event, and OnDisable
 * unsubscribes. A press also starts a short timer that Update counts down each frame to dip the
 * cap and shapes.
 */
using TMPro;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>A grab button at the station that starts and stops a test run.</summary>
    [RequireComponent(typeof(TrackEndButton))]
    public class TestRunButton : MonoBehaviour
    {
        public TrackTrain train;

        [Tooltip("Makes this the ride button: it seats you in the front of the train and starts the run. " +
                 "It only shows while the train is parked.")]
        public FirstPersonRide ride;

        [Tooltip("Shown while the train is parked.")]
        public GameObject startShape;

        [Tooltip("Shown while the train is running.")]
        public GameObject stopShape;

        [Tooltip("Optional renderer recolored to show what the button will do.")]
        public Renderer cap;
        public Material startMaterial;
        public Material stopMaterial;

        [Tooltip("Floating label showing what the button will do.")]
        public TMP_Text label;

        [Tooltip("How far the cap dips when pressed, in meters.")]
        public float pressDepth = 0.0025f;

        [Tooltip("How long the cap stays down after a press, in seconds.")]
        public float pressTime = 0.15f;

        TrackEndButton m_Button;
        Vector3 m_CapRest;
        float m_PressTimer;

        void Awake()
        {
            m_Button = GetComponent<TrackEndButton>();
            // The rest position is captured once, so each frame's dip is measured from it rather
            // than added up.
            if (cap != null) m_CapRest = cap.transform.localPosition;
        }

        void OnEnable()
        {
            m_Button.Pressed += OnPressed;
            if (train != null)
            {
                train.RunningChanged += Refresh;
                // Calling Refresh here makes the visuals match the train's current state without
                // waiting for the next change.
                Refresh(train.IsRunning);
            }
        }

        void OnDisable()
        {
            m_Button.Pressed -= OnPressed;
            if (train != null) train.RunningChanged -= Refresh;
        }

        void OnPressed()
        {
            if (ride != null) ride.RideFromStation();
            else if (train != null) train.ToggleRun();
            // With pressTime 0.15 at 60 fps, the cap stays down for about nine frames.
            m_PressTimer = pressTime;
        }

        void Update()
        {
            m_PressTimer -= Time.deltaTime;
            var depth = m_PressTimer > 0 ? pressDepth : 0f;
            if (cap != null) cap.transform.localPosition = m_CapRest + Vector3.down * depth;
            foreach (var shape in new[] { startShape, stopShape })
                if (shape != null) shape.transform.localPosition = Vector3.forward * depth;
        }

        void Refresh(bool running)
        {
            // In ride mode the button only offers starting: the stop shape stays hidden, and the
            // cap material and label text are left unchanged.
            if (ride != null)
            {
                if (startShape != null) startShape.SetActive(!running);
                if (stopShape != null) stopShape.SetActive(false);
                if (label != null) label.gameObject.SetActive(!running);
                return;
            }

            if (startShape != null) startShape.SetActive(!running);
            if (stopShape != null) stopShape.SetActive(running);
            if (cap != null)
            {
                var material = running ? stopMaterial : startMaterial;
                if (material != null) cap.sharedMaterial = material;
            }
            if (label != null)
            {
                label.text = running ? "STOP" : "START";
                label.color = running ? new Color(1f, 0.35f, 0.3f) : new Color(0.4f, 1f, 0.45f);
            }
        }
    }
}
