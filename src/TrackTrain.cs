using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    // Runs a train of cars along the track: slope, rolling resistance and air drag, the powered
    // pieces under each car, and the station's leave, arrive and dwell cycle.
    [ExecuteAlways]
    [DefaultExecutionOrder(200)]
    public class TrackTrain : MonoBehaviour
    {
        // Car models and rider seats for one coaster type.
        [Serializable]
        public class CarModels
        {
            public CoasterType coasterType;
            public GameObject leadCarPrefab;
            public GameObject carPrefab;
            [Tooltip("Where a seated rider's eyes are, in a car's space: front row first, left to right.")]
            public Vector3[] seats;
        }

        // Where the train is in its trip around the track.
        enum StationPhase
        {
            Leaving, // being pushed out of the station
            Away, // on the way round the ride
            Arriving, // back, braking onto the platform
            Waiting, // stopped at the platform
        }

        public SplineContainer track;

        [Tooltip("Sets the entry and exit speeds and where the train parks.")]
        public CoasterStation station;

        [Tooltip("Offset along the track's up direction, in meters.")]
        public float heightOffset = 0f;

        [Header("Station (full-size)")]
        [Tooltip("How hard the station's tires speed the train up or slow it down, in m/s².")]
        public float stationForce = 3f;
        [Tooltip("How gently the train comes to a stop at its parking spot, in m/s².")]
        public float stoppingForce = 1.2f;
        [Tooltip("How long the train waits in the station before going round again, in seconds.")]
        public float dwellTime = 3f;

        [Header("Physics")]
        [Tooltip("Gravity in m/s². The track is roughly a 1:16 model, so 9.81 / 16 makes the motion look full-size.")]
        public float gravity = 9.81f / 16f;
        [Tooltip("Rolling resistance coefficient (fraction of the train's weight). Real coasters are around 0.01 to 0.03.")]
        [Range(0f, 0.2f)]
        public float rollingResistance = 0.015f;
        [Tooltip("Air drag: deceleration = drag × speed², per meter.")]
        [Min(0f)]
        public float airDrag = 0.003f;
        [Tooltip("Largest physics step, in seconds. Frames longer than this are split into smaller steps.")]
        [Min(0.001f)]
        public float maxStep = 1 / 120f;

        [Header("Cars")]
        [Tooltip("Model for the front car (with the nose).")]
        public GameObject leadCarPrefab;
        [Tooltip("Model for every car after the first.")]
        public GameObject carPrefab;
        [Tooltip("Number of cars. A changed count is rebuilt when Play starts.")]
        [Min(1)]
        public int carCount = 4;
        [Tooltip("Distance between neighbouring car centers, in meters. Must match the models' couplers.")]
        public float carSpacing = 85f / 500f;
        [Tooltip("Distance between a car's front and rear wheel assemblies, in meters.")]
        public float bogieSpacing = 60f / 500f;
        [Tooltip("How far the lead car's nose reaches ahead of its center, in meters.")]
        public float noseLength = 55f / 500f;
        [Tooltip("How far each car reaches behind its center (rear coupler included), in meters.")]
        public float tailLength = 44f / 500f;

        [Tooltip("Car models for each coaster type. Types without an entry keep whatever cars the train has.")]
        public List<CarModels> models = new List<CarModels>();

        // Rider eye positions in a car's space; a single centred seat when the models give none.
        public Vector3[] Seats => m_Models != null && m_Models.seats != null && m_Models.seats.Length > 0
            ? m_Models.seats
            : new[] { new Vector3(0, 0.095f, 0) };

        public List<Transform> cars = new List<Transform>();

        CarModels m_Models;

        float m_Distance = -1;

        // Total ground covered, not reset when the train comes back to the station.
        public float Traveled => m_Traveled;
        float m_Traveled;
        float m_Velocity;
        bool m_Running;

        readonly List<float> m_CurveEnds = new List<float>();
        readonly List<SegmentSettings> m_CurveSettings = new List<SegmentSettings>();

        StationPhase m_Phase;
        float m_DwellTimer;

        TrackSplineConnector m_Connector;

        // Fires whenever the train stops or starts, with the new running state.
        public event Action<bool> RunningChanged;

        public bool IsRunning => m_Running;

        public float Distance => m_Distance;
        public float Velocity => m_Velocity;

        // Distance where the whole train is at the platform.
        public float StartDistance =>
            Mathf.Max((carCount - 1) * carSpacing + tailLength, station != null ? station.ParkDistance : 0);

        public event Action ArrivedInStation;
        public bool BackInStation => m_Running && m_Phase == StationPhase.Waiting;

        // Length of the station zone along the track.
        float StationLength => station != null ? station.Length : StartDistance + noseLength;

        void Start()
        {
            if (Application.isPlaying && CarsNeedRebuild())
                RebuildCars();
        }

        bool CarsNeedRebuild()
        {
            if (cars.Count != carCount)
                return true;

            foreach (var car in cars)
            {
                if (car == null)
                    return true;
            }
            return false;
        }

        // Destroys every car and creates carCount new ones from the prefabs.
        // Works both in edit mode and play mode.
        public void RebuildCars()
        {
            foreach (var car in cars)
            {
                if (car == null) continue;

                if (Application.isPlaying)
                    Destroy(car.gameObject);
                else
                    DestroyImmediate(car.gameObject);
            }

            cars.Clear();

            for (var i = 0; i < carCount; i++)
            {
                var prefab = i == 0 || carPrefab == null ? leadCarPrefab : carPrefab;
                if (prefab == null)
                    break;

                var car = Instantiate(prefab, transform).transform;
                car.name = "Car " + (i + 1);
                cars.Add(car);
            }
        }

        // Switches in the models for a coaster type. Types without models keep the current cars.
        public void SetCoasterType(CoasterType type)
        {
            var typeModels = models.Find(m => m.coasterType == type);
            if (typeModels == null || typeModels.leadCarPrefab == null)
                return;

            m_Models = typeModels;

            if (typeModels.leadCarPrefab == leadCarPrefab && typeModels.carPrefab == carPrefab && !CarsNeedRebuild())
                return;

            leadCarPrefab = typeModels.leadCarPrefab;
            carPrefab = typeModels.carPrefab;
            RebuildCars();
        }

        public void StartRun()
        {
            if (m_Running)
                return;

            // From the front of the station, all at rest, pulling out on its own.
            ResetToStart();
            m_Velocity = 0;
            m_Phase = StationPhase.Leaving;
            m_Traveled = 0;
            m_Running = true;

            RunningChanged?.Invoke(true);
        }

        public void StopRun()
        {
            // Back to the station, at rest.
            ResetToStart();
            m_Velocity = 0;

            if (!m_Running)
                return;

            m_Running = false;
            RunningChanged?.Invoke(false);
        }

        public void ToggleRun()
        {
            if (m_Running)
                StopRun();
            else
                StartRun();
        }

        void LateUpdate()
        {
            if (track == null || cars.Count == 0)
                return;

            var spline = track.Spline;
            if (spline == null || spline.Count < 2)
                return;

            var length = spline.GetLength();
            if (length <= 0.0001f)
                return;

            if (!Application.isPlaying || !m_Running || m_Distance < 0)
            {
                ResetToStart();
                m_Velocity = 0;
            }
            else
            {
                Simulate(spline, length, Time.deltaTime);
            }

            for (var i = 0; i < cars.Count; i++)
            {
                if (cars[i] != null)
                    PlaceCar(cars[i], m_Distance - i * carSpacing, spline, length);
            }
        }

        void Simulate(Spline spline, float length, float deltaTime)
        {
            CacheSegments(spline);

            // Frames longer than maxStep are split into equal steps. For example, a 0.05 s frame
            // with maxStep 1/120 gives 6 steps of about 0.0083 s each. A frame time of zero still
            // runs one step of zero length.
            var steps = Mathf.Max(1, Mathf.CeilToInt(deltaTime / maxStep));
            var step = deltaTime / steps;

            // The loop stops as soon as a step ends the run, so no later step moves a train that
            // has already been stopped.
            for (var i = 0; i < steps && m_Running; i++)
            {
                if (m_Phase == StationPhase.Waiting)
                {
                    m_Velocity = 0;
                    m_DwellTimer += step;
                    if (m_DwellTimer >= dwellTime)
                        m_Phase = StationPhase.Leaving;

                    continue;
                }

                // The slope is the average vertical part of each car's unit tangent. It is the
                // sine of the grade, so a train spread over a crest and a dip feels the mean of
                // the two.
                var slope = 0f;
                for (var j = 0; j < cars.Count; j++)
                {
                    Evaluate(spline, m_Distance - j * carSpacing, length, out _, out _, out var tangent);
                    slope += tangent.y;
                }
                slope /= cars.Count;

                var slopeForce = -gravity * slope;
                // The normal component is cos = sqrt(1 - sin²). It is clamped at zero so that
                // rounding on a vertical piece cannot take the square root of a negative number.
                var resistance = rollingResistance * gravity * Mathf.Sqrt(Mathf.Max(0f, 1f - slope * slope));

                // At rest on a slope too gentle to overcome rolling resistance, the train stays put
                // instead of creeping forward. Rest is a speed resistance takes away within this
                // step, so the station's or a piece's push builds up however short the steps.
                if (Mathf.Abs(m_Velocity) < resistance * step && Mathf.Abs(slopeForce) <= resistance)
                {
                    m_Velocity = 0;
                }
                else
                {
                    // From rest, resistance acts against the direction the slope pulls. Once
                    // moving, it acts against the motion. Drag uses v·|v| so it always opposes the
                    // direction of travel.
                    var direction = Mathf.Abs(m_Velocity) < resistance * step ? Mathf.Sign(slopeForce) : Mathf.Sign(m_Velocity);
                    var net = slopeForce - direction * resistance - airDrag * m_Velocity * Mathf.Abs(m_Velocity);

                    m_Velocity += net * step;
                }

                // Powered pieces act after gravity and resistance, so a lift or a brake has the
                // last word on that step's speed. The station acts after the pieces.
                m_Velocity = ApplySegments(length, m_Velocity, step);
                m_Velocity = ApplyStation(spline.Closed, m_Velocity, step);

                m_Distance += m_Velocity * step;
                m_Traveled += m_Velocity * step;

                if (spline.Closed)
                {
                    // On a closed loop the distance wraps into [0, length). The lifetime travel
                    // count is not wrapped.
                    m_Distance = Mathf.Repeat(m_Distance, length);
                }
                else if (m_Distance + noseLength >= length)
                {
                    StopRun();
                    break;
                }
                else if (m_Distance <= StartDistance && m_Velocity < 0)
                {
                    StopRun();
                    break;
                }
            }
        }

        // Caches each segment's end distance along the spline and its settings, so the
        // per-car lookups don't ask the connector again on every step.
        void CacheSegments(Spline spline)
        {
            if (m_Connector == null)
                m_Connector = track.GetComponent<TrackSplineConnector>();

            // An open spline with n knots has n-1 curves. A closed one has n, including the curve
            // that links the last knot back to the first.
            var segments = spline.Closed ? spline.Count : spline.Count - 1;

            m_CurveEnds.Clear();
            m_CurveSettings.Clear();

            var travelled = 0f;
            for (var i = 0; i < segments; i++)
            {
                travelled += spline.GetCurveLength(i);
                m_CurveEnds.Add(travelled);
                // Without a connector every segment falls back to default settings.
                m_CurveSettings.Add(m_Connector != null ? m_Connector.GetCurveSettings(i) : new SegmentSettings());
            }
        }

        SegmentSettings SegmentAt(float distance, float length)
        {
            distance = track.Spline.Closed
                ? Mathf.Repeat(distance, length)
                : Mathf.Clamp(distance, 0f, length);

            // The scan is linear over segments. It finds the first segment whose end lies beyond
            // the distance.
            for (var i = 0; i < m_CurveEnds.Count; i++)
            {
                if (distance < m_CurveEnds[i])
                    return m_CurveSettings[i];
            }

            // A distance equal to the total length of an open track matches no end, because the
            // test is strict. It therefore takes the last segment's settings.
            return m_CurveSettings.Count > 0 ? m_CurveSettings[m_CurveSettings.Count - 1] : new SegmentSettings();
        }

        // Every car on a powered piece adds its share of that piece's force; a chain lift
        // keeps the train moving at least at the lift's speed.
        float ApplySegments(float length, float velocity, float step)
        {
            // Each car carries 1/carCount of the piece's force. A piece under only two of four
            // cars gives half its strength.
            var carShare = 1f / cars.Count;
            var lift = float.NegativeInfinity;

            for (var i = 0; i < cars.Count; i++)
            {
                var settings = SegmentAt(m_Distance - i * carSpacing, length);
                // Segment speeds and forces are stored at a 16× scale and are divided down to the
                // model scale here.
                var speed = settings.speed / 16f;
                var pull = settings.force / 16f * step * carShare;

                switch (settings.type)
                {
                    case SegmentType.ChainLift:
                        // Lifts do not add force. The fastest lift under any car sets a floor on
                        // the speed, and that floor is applied after all other pieces have acted.
                        lift = Mathf.Max(lift, speed);
                        break;
                    case SegmentType.Launch:
                        if (velocity < speed)
                            velocity = Mathf.Min(velocity + pull, speed);
                        break;
                    case SegmentType.FrictionWheels:
                        velocity = Mathf.MoveTowards(velocity, speed, pull);
                        break;
                    case SegmentType.Brakes:
                        if (Mathf.Abs(velocity) > speed)
                            velocity = Mathf.Sign(velocity) * Mathf.Max(Mathf.Abs(velocity) - pull, speed);
                        break;
                }
            }

            return Mathf.Max(velocity, lift);
        }

        // The station's tires push the train out when leaving and bring it to a stop at its
        // parking spot when it comes back. Each only acts in its own phase of the trip.
        float ApplyStation(bool closed, float velocity, float step)
        {
            // The station's speeds and forces are in full-size units, scaled by 16 like the
            // gravity default.
            var modelScale = 16f;
            var stepForce = stationForce / modelScale * step;
            var stationLength = StationLength;

            switch (m_Phase)
            {
                case StationPhase.Leaving:
                    var leavingSpeed = (station != null ? station.exitSpeed : 5f) / modelScale;
                    velocity = Mathf.MoveTowards(velocity, leavingSpeed, stepForce);

                    // Done once the whole train has cleared the station zone.
                    if (m_Distance - (cars.Count - 1) * carSpacing - tailLength >= stationLength)
                        m_Phase = StationPhase.Away;
                    break;

                case StationPhase.Away:
                    // Back at the front with the nose in the zone, the ride is done.
                    if (closed && m_Distance >= 0 && m_Distance < stationLength
                        && velocity > 0 && m_Traveled > stationLength)
                        m_Phase = StationPhase.Arriving;
                    break;

                case StationPhase.Arriving:
                    var entrySpeed = (station != null ? station.entrySpeed : 4f) / modelScale;

                    // Braking onto the platform: never faster than the speed that still stops in time.
                    var remaining = StartDistance - m_Distance;

                    // This is the speed from which stoppingForce can still stop in the remaining
                    // distance, v = sqrt(2·a·d). For example, a = 1.2/16 = 0.075 and d = 0.1 m
                    // give about 0.12 m/s.
                    var stoppingSpeed = Mathf.Sqrt(2 * (stoppingForce / modelScale) * Mathf.Max(0, remaining));
                    var target = Mathf.Min(entrySpeed, stoppingSpeed);
                    // When the train is above target, the braking rate rises to v²/(2d). That rate
                    // still stops it in the remaining distance even when the gentle stepForce
                    // would overshoot.
                    var rate = velocity > target
                        ? Mathf.Max(stepForce, velocity * velocity / (2 * Mathf.Max(remaining, 1e-3f)) * step)
                        : stepForce;

                    velocity = Mathf.MoveTowards(velocity, target, rate);
                    
                    // The train snaps to the exact park spot once it is within 0.5 mm, or within 1
                    // cm when almost stopped, so it never crawls forever.
                    if (remaining <= 5e-4f || (remaining < 0.01f && velocity < 1e-3f))
                    {
                        m_Distance = StartDistance;
                        velocity = 0;
                        m_Phase = StationPhase.Waiting;
                        m_DwellTimer = 0;
                        ArrivedInStation?.Invoke();
                    }
                    break;
            }

            return velocity;
        }

        // Parks the train at the station, pulled back on a track too short for its nose to fit.
        public void ResetToStart()
        {
            var length = track != null && track.Spline != null ? track.Spline.GetLength() : 0f;

            // The park spot is pulled back so the nose stays 1 mm inside the end of a short track.
            // It is never below zero.
            m_Distance = Mathf.Min(StartDistance, Mathf.Max(0f, length - noseLength - 1e-3f));
        }

        // Places a car, aiming it by its front and rear wheel assemblies, the way a real
        // bogied car is oriented by its two trucks.
        void PlaceCar(Transform car, float distance, Spline spline, float length)
        {
            var halfWheelDistance = bogieSpacing * 0.5f;

            Evaluate(spline, distance + halfWheelDistance, length, out var front, out var frontUp, out var frontTangent);
            Evaluate(spline, distance - halfWheelDistance, length, out var rear, out var rearUp, out _);

            // The heading is the chord between the two bogies rather than the spline tangent at
            // the center, so the car sits across a curve the way a real car does.
            var tangent = front - rear;
            tangent = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : frontTangent;

            var normal = frontUp + rearUp;
            normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;

            car.SetPositionAndRotation((front + rear) * 0.5f + normal * heightOffset, Quaternion.LookRotation(tangent, normal));
        }

        // Position, up direction, and forward tangent at the given distance along the track.
        void Evaluate(Spline spline, float distance, float length, out Vector3 position, out Vector3 up, out Vector3 tangent)
        {
            distance = spline.Closed ? Mathf.Repeat(distance, length) : Mathf.Clamp(distance, 0f, length);

            // Distance is converted to normalized t because the container samples by t.
            var t = SplineUtility.ConvertIndexUnit(spline, distance, PathIndexUnit.Distance, PathIndexUnit.Normalized);
            track.Evaluate(t, out var p, out var tan, out var upVector);

            position = p;
            up = math.lengthsq(upVector) > 1e-8f ? (Vector3)math.normalize(upVector) : Vector3.up;
            tangent = math.lengthsq(tan) > 1e-8f ? (Vector3)math.normalize(tan) : Vector3.forward;
        }
    }
}
