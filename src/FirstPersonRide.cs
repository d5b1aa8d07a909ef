using Unity.XR.CoreUtils;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Rides the test train from the station: the player is seated in the front car for one lap,
    /// and put back where they stood once the train is home or the run is stopped.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public class FirstPersonRide : MonoBehaviour
    {
        public TrackTrain train;

        [Tooltip("The player's rig, moved so its camera sits in the front seat.")]
        public XROrigin origin;

        bool m_Riding;
        Pose m_Return;
        CharacterController m_Body;

        void OnEnable()
        {
            if (train == null)
                return;
            train.ArrivedInStation += EndRide;
            train.RunningChanged += OnRunningChanged;
        }

        void OnDisable()
        {
            if (train == null)
                return;
            train.ArrivedInStation -= EndRide;
            train.RunningChanged -= OnRunningChanged;
        }

        public void RideFromStation()
        {
            if (train == null || origin == null || train.IsRunning)
                return;

            m_Return = new Pose(origin.transform.position, origin.transform.rotation);
            // An enabled CharacterController would put the rig back where it walked to.
            m_Body = origin.GetComponent<CharacterController>();
            if (m_Body != null)
                m_Body.enabled = false;
            m_Riding = true;
            train.StartRun();
            Seat();
        }

        // Runs after the train has placed its cars for the frame, so the seat is where the car is.
        void LateUpdate()
        {
            if (m_Riding)
                Seat();
        }

        void Seat()
        {
            if (train.cars.Count == 0 || train.cars[0] == null)
                return;
            var car = train.cars[0];
            // Turning the rig to the car's up swings the camera about the rig, so the camera is
            // put on the seat after the turn.
            origin.MatchOriginUpCameraForward(car.up, car.forward);
            origin.MoveCameraToWorldLocation(car.TransformPoint(train.Seats[0]));
        }

        void OnRunningChanged(bool running)
        {
            if (!running)
                EndRide();
        }

        void EndRide()
        {
            if (!m_Riding)
                return;
            m_Riding = false;
            // Stopping parks the train, which brings the ride button back.
            train.StopRun();
            origin.transform.SetPositionAndRotation(m_Return.position, m_Return.rotation);
            if (m_Body != null)
                m_Body.enabled = true;
        }
    }
}
