using System.Linq;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Fixed test tracks, laid the same every time, so frame rates and triangle counts can be
    /// measured against something that doesn't change. Both run out of the station exit, climb a
    /// chain lift, drop, turn back in a banked curve, and come home through a brake run.
    /// </summary>
    public static class DebugTracks
    {
        /// <summary>
        /// One anchor: its pose in the station exit's space (the station entry's on the way home)
        /// and the segment arriving at it.
        /// </summary>
        struct Point
        {
            public Vector3 position;
            /// <summary>Euler angles in degrees: x pitches the nose down, y turns right, z banks left.</summary>
            public Vector3 angles;
            public SegmentType type;

            public Point(float x, float y, float z, float pitch, float yaw, float roll, SegmentType type)
            {
                position = new Vector3(x, y, z);
                angles = new Vector3(pitch, yaw, roll);
                this.type = type;
            }
        }

        // Out of the station, up the chain lift, down the drop and round a banked right turn of
        // 1.1 m radius at the far end, heading back past the station.
        static readonly Point[] k_Out =
        {
            new Point(0f, 0.04f, 0.7f, -30f, 0f, 0f, SegmentType.Track),
            new Point(0f, 0.74f, 1.912f, -30f, 0f, 0f, SegmentType.ChainLift),
            new Point(0f, 0.76f, 2.3f, 0f, 0f, 0f, SegmentType.Track),
            new Point(0f, 0.2f, 3.1f, 45f, 0f, 0f, SegmentType.Track),
            new Point(0.35f, 0.08f, 3.75f, 0f, 45f, -35f, SegmentType.Track),
            new Point(1.1f, 0.15f, 4.05f, 0f, 90f, -45f, SegmentType.Track),
            new Point(1.85f, 0.1f, 3.75f, 0f, 135f, -35f, SegmentType.Track),
            new Point(2.2f, 0.05f, 3f, 0f, 180f, 0f, SegmentType.Track),
        };

        // A banked U-turn of the same radius behind the station, lining the track up with the
        // entry, and the brake run into it. Laid from the entry, which moves back as cars are
        // added, so the brake run always ends ahead of it.
        static readonly Point[] k_Home =
        {
            new Point(2.2f, 0.08f, -1.252f, 0f, 180f, 0f, SegmentType.Track),
            new Point(1.65f, 0.12f, -2.205f, 0f, 240f, -40f, SegmentType.Track),
            new Point(0.55f, 0.12f, -2.205f, 0f, 300f, -40f, SegmentType.Track),
            new Point(0f, 0f, -1.252f, 0f, 0f, 0f, SegmentType.Track),
            new Point(0f, 0f, -0.502f, 0f, 0f, 0f, SegmentType.Brakes),
        };

        // Steel launches down the way back.
        static readonly Point[] k_Steel = k_Out
            .Append(new Point(2.2f, 0.05f, 1.4f, 0f, 180f, 0f, SegmentType.Launch))
            .Concat(k_Home).ToArray();

        // Wooden coasters have no launch and keep within 85° of pitch and bank: the way back
        // runs over a camelback hill instead.
        static readonly Point[] k_Wooden = k_Out
            .Append(new Point(2.2f, 0.3f, 1.8f, 0f, 180f, 0f, SegmentType.Track))
            .Append(new Point(2.2f, 0.06f, 0.6f, 20f, 180f, 0f, SegmentType.Track))
            .Concat(k_Home).ToArray();

        /// <summary>
        /// Replaces the track with the test track of this coaster type, closed into the station.
        /// </summary>
        public static void Load(TrackBuilder builder, CoasterType type)
        {
            // The same steps as the clear button: open the loop, then remove from the end.
            if (builder.closed)
                builder.ToggleLink();
            while (builder.anchors.Count > 0)
                builder.RemoveSegment();
            builder.SetCoasterType(type, out _, out _);

            var points = type == CoasterType.Wooden ? k_Wooden : k_Steel;
            for (var i = 0; i < points.Length; i++)
            {
                var point = points[i];
                var space = i < points.Length - k_Home.Length ? builder.stationExit : builder.stationEntry;
                // Each anchor is added the way the add button adds it, then put in its place.
                builder.SetNextSegmentType(point.type);
                builder.AddSegment();
                var anchor = builder.anchors[builder.anchors.Count - 1];
                anchor.SetPositionAndRotation(space.TransformPoint(point.position), space.rotation * Quaternion.Euler(point.angles));
            }

            // The piece closing the loop is plain track, and so is the next one added after.
            builder.SetNextSegmentType(SegmentType.Track);
            builder.SyncConnector();
            builder.ToggleLink();
        }
    }
}
