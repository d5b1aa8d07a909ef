using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>Builds a coaster in place: the track already runs into and back out of the station, and the level anchors between
    /// form an open arc the player can close and reopen any time with one link button. Add and remove segments with grab
    /// buttons floating past the track end; everything stays grabbable while you build. The station root is always kept level.</summary>
    [DefaultExecutionOrder(-10)]
    public class TrackBuilder : MonoBehaviour
    {
        [Header("Pieces")]
        public TrackSplineConnector connector;

        [Tooltip("The station root. It's always kept level and can't be removed.")]
        public Transform station;
        public Transform stationEntry;
        public Transform stationExit;

        public List<Transform> anchors = new List<Transform>();

        [Tooltip("Spawned for each new segment.")]
        public GameObject anchorPrefab;

        [Tooltip("True when the last piece is connected back into the station.")]
        public bool closed;

        [Tooltip("The link button appears when the last piece is within this distance of the station entry, in meters.")]
        public float linkDistance = 0.6f;

        [Tooltip("How high above the joint the link button floats, in meters.")]
        public float linkHeight = 0.15f;

        [Header("Buttons")]
        public TrackEndButton addButton;
        public TrackEndButton removeButton;
        public TrackEndButton linkButton;

        [Tooltip("How far past the last piece the buttons float, in meters.")]
        public float buttonDistance = 0.3f;

        [Tooltip("Sideways gap between the add and remove buttons, in meters.")]
        public float buttonSpacing = 0.18f;

        [Header("New segments")]
        [Tooltip("Distance from the last piece to a newly added arrow, in meters.")]
        public float segmentLength = 0.8f;

        [Tooltip("New arrows are never placed lower than this height.")]
        public float minHeight = 0.15f;

        [Tooltip("Type and settings given to the next segment added (or the one that closes the loop).")]
        public SegmentSettings nextSegment;

        [Tooltip("While this train is on a test run, the arrows and buttons are hidden.")]
        public TrackTrain train;

        [Tooltip("Kind of coaster. Change it with SetCoasterType, which checks the track fits first.")]
        public CoasterType coasterType;

        /// The last piece: the most recent one, or the station exit when there's no arrow.
        public Transform LastPiece => anchors.Count > 0 ? anchors[anchors.Count - 1] : stationExit;

        /// True while the track itself is being shown, buttons are active, and pieces are allowed to change.
        public bool Editing => train == null || !train.IsRunning;

        public event Action SegmentsChanged;

        Camera m_Camera;
        readonly List<Transform> m_Points = new List<Transform>();
        TrackSupports m_Supports;

        void OnEnable()
        {
            if (addButton != null) addButton.Pressed += AddSegment;
            if (removeButton != null) removeButton.Pressed += RemoveSegment;
            if (linkButton != null) linkButton.Pressed += ToggleLink;
            SyncConnector();
            if (connector != null && connector.TryGetComponent<TrackMeshBuilder>(out var builder))
            {
                // Applies the saved coaster type's style and train, because SetCoasterType returns
                // early when the type is unchanged.
                builder.style = CoasterTypes.Get(coasterType).style;
                builder.MarkDirty();
            }
            if (train != null) train.SetCoasterType(coasterType);
        }

        void OnDisable()
        {
            if (addButton != null) addButton.Pressed -= AddSegment;
            if (removeButton != null) removeButton.Pressed -= RemoveSegment;
            if (linkButton != null) linkButton.Pressed -= ToggleLink;
        }

        void LateUpdate()
        {
            // Runs every frame, after grabs have moved things, so a rotated station root is
            // leveled again before the pieces are settled against it.
            if (station != null) station.rotation = LevelGrabTransformer.Flatten(station.rotation);
            Settle();
            ShowAnchors(Editing);
            PlaceButtons();

            if (m_Supports == null && connector != null) connector.TryGetComponent(out m_Supports);
            // Supports are told while any station or anchor is held, so they can react during a
            // drag.
            if (m_Supports != null)
                m_Supports.Hold = IsHeld(station) || anchors.Exists(IsHeld);
        }

        static bool IsHeld(Transform point)
        {
            return point != null && point.TryGetComponent<XRGrabInteractable>(out var grab) && grab.isSelected;
        }

        void ShowAnchors(bool visible)
        {
            foreach (var anchor in anchors)
                if (anchor != null && anchor.gameObject.activeSelf != visible)
                    anchor.gameObject.SetActive(visible);
        }

        /// True when the open track's last piece is close enough to the station entry to close the loop.
        public bool CanLink => !closed && anchors.Count > 0 && stationEntry != null
                               && Vector3.Distance(LastPiece.position, stationEntry.position) <= linkDistance;

        public void ToggleLink()
        {
            if (closed)
            {
                // Reopen and give the closing piece back to the player for editing; its free end keeps its shape.
                RestoreStart(GetOrAddPiece(stationEntry));
                closed = false;
            }
            else if (CanLink)
            {
                // Set before SyncConnector and SaveStart, because StartOf only wraps from the
                // entry to the last anchor while closed is true.
                closed = true;
                // The closing piece takes the next segment settings so it matches the track it joins.
                var closing = GetOrAddPiece(stationEntry);
                closing.segment = nextSegment;
                // Clears any stale pose so SaveStart records the start as it is now.
                closing.hasSavedStart = false;
                SyncConnector();
                SaveStart(closing);
                Settle();
            }
            else
            {
                // Neither closed nor linkable: nothing changed, so skip the rebuild and
                // notification.
                return;
            }
            SyncConnector();
            NotifySegmentsChanged();
        }

        public void AddSegment()
        {
            if (anchorPrefab == null || closed) return;

            var last = LastPiece;
            var rule = CoasterTypes.Rule(coasterType, nextSegment.type);
            // Captured before leveling below, so removing the new segment can put the old heading
            // back.
            var lastStart = new Pose(last.position, last.rotation);

            // A constrained arrow can't pitch or bank, so chaining a new one off it must level its heading.
            if (rule.Constrained && anchors.Contains(last)) last.rotation = SegmentConstraints.ClampAngles(last.rotation, rule);

            var position = last.position + last.forward * segmentLength;
            // Keeps new arrows off the floor. Example: last piece at y 0.1 pitched down gives y
            // 0.15, not lower.
            position.y = Mathf.Max(position.y, minHeight);
            var point = Instantiate(anchorPrefab, position, last.rotation, transform).transform;
            point.name = "Anchor " + (anchors.Count + 1);
            var piece = GetOrAddPiece(point);
            piece.segment = nextSegment;
            piece.hasSavedStart = false;
            // Only set when the previous arrow was actually re-leveled, and never for the station
            // exit.
            if (rule.Constrained && anchors.Contains(last))
            {
                piece.savedStart = lastStart;
                piece.hasSavedStart = true;
            }
            anchors.Add(point);
            SyncConnector();
            Settle();
            NotifySegmentsChanged();
        }

        public void RemoveSegment()
        {
            if (anchors.Count == 0 || closed) return;
            var removed = anchors[anchors.Count - 1];
            // Restores the previous arrow's pose before removal, undoing the leveling done when
            // this segment was added.
            RestoreStart(removed.GetComponent<TrackPiece>());
            anchors.RemoveAt(anchors.Count - 1);
            SyncConnector();
            Destroy(removed.gameObject);
            NotifySegmentsChanged();
        }

        /// Changes the segment that ends at this track piece, starting it fresh from defaults when its type changes.
        public void SetSegmentType(TrackPiece piece, SegmentType type)
        {
            if (piece == null || piece.segment.type == type || !CoasterTypes.Get(coasterType).Allows(type)) return;
            // Changing type finishes whatever value is showing before it's replaced.
            RestoreStart(piece);
            piece.segment = SegmentSettings.Default(type);
            SaveStart(piece);
            Settle();
            NotifySegmentsChanged();
        }

        /// Keeps a constrained piece's free end where the player made it, so tightening its arc puts the track back where it was.
        void SaveStart(TrackPiece piece)
        {
            var start = StartOf(piece.transform);
            // Only the first saved pose is kept. Station points and unconstrained types are never
            // saved.
            if (piece.hasSavedStart || start == null || !anchors.Contains(start) || !Rule(piece).Constrained) return;
            piece.savedStart = new Pose(start.position, start.rotation);
            piece.hasSavedStart = true;
        }

        /// Puts the track back where this piece left off, and forgets the value. Before a type change would destroy it.
        void RestoreStart(TrackPiece piece)
        {
            if (piece == null || !piece.hasSavedStart) return;
            piece.hasSavedStart = false;
            var start = StartOf(piece.transform);
            if (start != null && anchors.Contains(start)) start.SetPositionAndRotation(piece.savedStart.position, piece.savedStart.rotation);
        }

        /// The point the segment arrives from.
        Transform StartOf(Transform end)
        {
            int i = m_Points.IndexOf(end);
            if (i > 0) return m_Points[i - 1];
            // Index 0 is the station entry. Only a closed loop has a segment arriving into it,
            // from the last anchor.
            return i == 0 && closed && m_Points.Count > 1 ? m_Points[m_Points.Count - 1] : null;
        }

        /// Changes the settings of the segment that ends at this track piece, keeping its type.
        public void SetSegmentSettings(TrackPiece piece, SegmentSettings settings)
        {
            if (piece == null) return;
            // The caller cannot change the type here. Type changes go through SetSegmentType.
            settings.type = piece.segment.type;
            piece.segment = settings;
            NotifySegmentsChanged();
        }

        /// Sets the type given to the next segment added or closing the loop.
        public void SetNextSegmentType(SegmentType type)
        {
            if (nextSegment.type == type || !CoasterTypes.Get(coasterType).Allows(type)) return;
            nextSegment = SegmentSettings.Default(type);
            NotifySegmentsChanged();
        }

        /// Switches coaster types, but only when nothing on track needs more of the machine than it's built for.
        public bool SetCoasterType(CoasterType type, out string reason, out TrackPiece offender)
        {
            var info = CoasterTypes.Get(type);
            offender = null;

            if (type == coasterType)
            {
                reason = null;
                return true;
            }
            if (!info.available)
            {
                reason = info.name + " coasters are coming soon.";
                return false;
            }

            var problems = FindProblems(info, out offender);
            if (problems.Count > 0)
            {
                reason = "Can't switch to " + info.name + ": " + problems[0];
                // Example: three problems give "Can't switch to X: first (and 2 more problems)".
                if (problems.Count > 1) reason += " (and " + (problems.Count - 1) + " more " + (problems.Count == 2 ? "problem" : "problems") + ")";
                return false;
            }

            coasterType = type;
            // The default settings replace a next-segment type the new coaster does not allow.
            if (!info.Allows(nextSegment.type)) nextSegment = default;
            if (connector != null && connector.TryGetComponent(out TrackMeshBuilder builder)) builder.style = info.style;
            if (train != null) train.SetCoasterType(type);
            reason = null;
            Settle();
            NotifySegmentsChanged();
            return true;
        }

        /// Every reason the track couldn't be ridden as this kind of coaster, and the first piece to point at.
        List<string> FindProblems(CoasterTypeInfo info, out TrackPiece first)
        {
            var problems = new List<string>();
            first = null;
            int count = m_Points.Count;
            // Segments start at index 1, running from the station exit. The entry-to-exit span is
            // the station itself and is never checked. A closed track adds the wrap segment from
            // the last anchor to the entry.
            int last = closed ? count : count - 1;
            for (int i = 1; i < last; i++)
            {
                var start = m_Points[i];
                var end = m_Points[(i + 1) % count];
                if (!end.TryGetComponent(out TrackPiece piece)) continue;

                string where = "piece " + i;
                int reasons = problems.Count;
                if (!info.Allows(piece.segment.type))
                    problems.Add(where + " is a " + SegmentTypes.Get(piece.segment.type).name.ToLower() + ", which " + info.name.ToLower() + " coasters don't have.");
                if (anchors.Contains(end))
                {
                    SegmentConstraints.Decompose(end.rotation, out float pitch, out _, out float roll);
                    // The 0.5° margins absorb float error at the exact limits. Inversion is
                    // reported before banking and pitch, and only one angle problem is given per
                    // piece.
                    if (Mathf.Abs(roll) > 90.5f)
                        problems.Add(where + " goes upside down. " + info.name + " coasters can't invert.");
                    else if (Mathf.Abs(roll) > info.maxRoll + 0.5f)
                        problems.Add(where + " banks " + Mathf.Abs(roll).ToString("0") + "°, more than the " + info.maxRoll.ToString("0") + "° " + info.name.ToLower() + " limit.");
                    else if (Mathf.Abs(pitch) > info.maxPitch + 0.5f)
                        problems.Add(where + " is " + Mathf.Abs(pitch).ToString("0") + "° steep, more than the " + info.maxPitch.ToString("0") + "° " + info.name.ToLower() + " limit.");
                }
                // The curve slope check only runs when the end pose passed, to avoid reporting the
                // same piece twice.
                if (problems.Count == reasons && info.maxPitch < 90f)
                {
                    float steepest = SegmentConstraints.SteepestSlope(new Pose(end.position, end.rotation), new Pose(start.position, start.rotation), true, TangentScale);
                    if (steepest > info.maxPitch + 0.5f)
                        problems.Add(where + " gets " + steepest.ToString("0") + "° steep, more than the " + info.maxPitch.ToString("0") + "° " + info.name.ToLower() + " limit.");
                }
                if (problems.Count > reasons && first == null) first = piece;
            }
            return problems;
        }

        /// Rebuilds the spline from the current anchors and the closed flag.
        public void SyncConnector()
        {
            // Drops anchors destroyed outside the builder. An empty track can't be closed.
            anchors.RemoveAll(a => a == null);
            if (anchors.Count == 0) closed = false;

            m_Points.Clear();
            // Order is entry, exit, then anchors. StartOf, Settle, FindProblems and
            // ConstrainAnchor all rely on these indices.
            if (stationEntry != null) m_Points.Add(stationEntry);
            if (stationExit != null) m_Points.Add(stationExit);
            m_Points.AddRange(anchors);
            foreach (var anchor in anchors) GetOrAddPiece(anchor);
            // The entry gets a piece so the closing segment has settings to hold.
            if (stationEntry != null) GetOrAddPiece(stationEntry);

            if (connector == null) return;
            connector.anchors = m_Points.ToArray();
            connector.closed = closed;
            connector.Rebuild();
        }

        void NotifySegmentsChanged()
        {
            if (connector != null && connector.TryGetComponent<TrackMeshBuilder>(out var builder)) builder.MarkDirty();
            SegmentsChanged?.Invoke();
        }

        /// <summary>
        /// 0.33 is used when there is no connector to read the scale from.
        /// </summary>
        float TangentScale => connector != null ? connector.tangentScale : 0.33f;

        static TrackPiece GetOrAddPiece(Transform point)
        {
            return point.TryGetComponent(out TrackPiece piece) ? piece : point.gameObject.AddComponent<TrackPiece>();
        }

        SegmentTypeInfo RuleEndingAt(Transform point)
        {
            return point != null && point.TryGetComponent(out TrackPiece piece) ? Rule(piece) : null;
        }

        SegmentTypeInfo Rule(TrackPiece piece)
        {
            return CoasterTypes.Rule(coasterType, piece.segment.type);
        }

        /// Forces a constrained anchor onto pitch/banking limits so picking and moving keep to them.
        public Pose ConstrainAnchor(Transform anchor, Pose pose)
        {
            int i = m_Points.IndexOf(anchor);
            // Indices 0 and 1 are the station entry and exit, which stay unconstrained.
            if (i < 2) return pose;

            int n = m_Points.Count;
            var from = m_Points[i - 1];
            var to = i + 1 < n ? m_Points[i + 1] : (closed ? m_Points[0] : null);
            // The heading is chosen freely again from wherever the box is put, so the saved start no longer describes the pose.
            if (to != null && to.TryGetComponent(out TrackPiece piece)) piece.hasSavedStart = false;

            return SegmentConstraints.Constrain(
                pose, RuleEndingAt(anchor),
                new Pose(from.position, from.rotation), to != null ? RuleEndingAt(to) : null, to != null ? new Pose(to.position, to.rotation) : default,
                TangentScale);
        }

        /// Holds two boxes at a joint, agreeing on one heading. Whichever end of the joint is free follows the other; when both are free, the later one (the arrow the player just added) follows.
        void Settle()
        {
            int count = m_Points.Count;
            int last = closed ? count : count - 1;
            for (int i = 1; i < last; i++)
            {
                var from = m_Points[i];
                var to = m_Points[(i + 1) % count];

                var rule = RuleEndingAt(to);
                if (rule == null || !rule.Constrained) continue;

                bool freeFrom = IsFree(from);
                bool freeTo = IsFree(to);
                // The clamp is skipped for a held or station end, which is never rotated out of
                // the player's hand.
                if (freeFrom) SetRotation(from, SegmentConstraints.ClampAngles(from.rotation, rule));
                if (freeTo) SetRotation(to, SegmentConstraints.ClampAngles(to.rotation, rule));

                // If both ends are fixed, nothing is moved and the joint is left as it is.
                if (freeTo) SetPose(to, SegmentConstraints.ConstrainTo(new Pose(to.position, to.rotation), new Pose(from.position, from.rotation), rule, true, TangentScale));
                else if (freeFrom) SetPose(from, SegmentConstraints.ConstrainTo(new Pose(from.position, from.rotation), new Pose(to.position, to.rotation), rule, false, TangentScale));
            }
        }

        bool IsFree(Transform point)
        {
            // The station entry and exit never move, and a piece the player is holding isn't pulled out of the hand.
            if (point == stationEntry || point == stationExit || !anchors.Contains(point)) return false;
            return !IsHeld(point);
        }

        static void SetRotation(Transform point, Quaternion rotation)
        {
            // The thresholds prevent tiny writes that would mark the transform changed every
            // frame.
            if (Quaternion.Angle(point.rotation, rotation) > 0.01f) point.rotation = rotation;
        }

        static void SetPose(Transform point, Pose pose)
        {
            if ((point.position - pose.position).sqrMagnitude > 1e-10f) point.position = pose.position;
            SetRotation(point, pose.rotation);
        }

        void PlaceButtons()
        {
            var last = LastPiece;
            if (last == null) return;

            var level = LevelGrabTransformer.Flatten(last.rotation);
            var center = last.position + last.forward * buttonDistance;
            var sideways = level * Vector3.right * (buttonSpacing * 0.5f);
            if (m_Camera == null) m_Camera = Camera.main;

            bool editing = Editing;
            bool canAdd = editing && !closed;
            bool canRemove = editing && !closed && anchors.Count > 0;
            // A closed track always shows the link button so it can be reopened.
            bool canLink = editing && (closed || CanLink);

            // The add button shifts sideways only when the remove button shares the spot,
            // otherwise it stays centered.
            if (SetVisible(addButton, canAdd)) PlaceButton(addButton.transform, canRemove ? center - sideways : center);
            if (SetVisible(removeButton, canRemove)) PlaceButton(removeButton.transform, center + sideways);
            if (SetVisible(linkButton, canLink))
            {
                // stationEntry is non-null here, since canLink needs it unless the track is
                // already closed.
                var mid = (last.position + stationEntry.position) * 0.5f;
                PlaceButton(linkButton.transform, mid + Vector3.up * linkHeight);
            }
        }

        static bool SetVisible(TrackEndButton button, bool visible)
        {
            if (button == null) return false;
            if (button.gameObject.activeSelf != visible) button.gameObject.SetActive(visible);
            return visible;
        }

        void PlaceButton(Transform button, Vector3 position)
        {
            button.position = position;
            if (m_Camera == null) return;
            var toCamera = m_Camera.transform.position - position;
            toCamera.y = 0f;
            // The button faces away from the camera on the level plane. The guard skips a camera
            // directly above or below, where the look direction would be zero.
            if (toCamera.sqrMagnitude > 1e-6f) button.rotation = Quaternion.LookRotation(-toCamera, Vector3.up);
        }
    }
}
