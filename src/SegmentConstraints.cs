using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// The geometry behind the segment rules: how steep, banked and turned a segment is, and
    /// where one end has to go so the segment keeps to its rule against the other end. Angles
    /// are in degrees. The curve judged is the one TrackSplineConnector draws between two
    /// anchors: a cubic with handles along each anchor's forward.
    /// </summary>
    public static class SegmentConstraints
    {
        // Even steps the curve's direction is sampled at; the steepest sample is then refined
        // between its neighbours, so a sharp crest between two samples isn't missed by much.
        const int k_SlopeSamples = 64;
        const int k_SlopeRefinements = 16;

        // Heights tried when a free end has to be raised or lowered to keep the slope in limit,
        // then narrowing steps to find the edge of the allowed band closest to where the end was put.
        const int k_HeightSamples = 32;
        const int k_HeightRefinements = 24;

        // The height search reaches as far above and below the fixed end as a slope this steep
        // climbs over the horizontal gap; steeper limits would spread the samples too thin.
        const float k_MaxSearchSlope = 80f;

        // Shortest a straight segment is pulled to, in meters, so a free end dragged onto or
        // behind its fixed end still leaves a piece that points the right way.
        const float k_MinStraightLength = 0.05f;

        // Slack before an angle or slope counts as over its limit. Poses written back through a
        // transform come back off by float error, and without slack an end sitting exactly on its
        // limit would be moved again every frame.
        const float k_Tolerance = 0.01f;

        // Passes over the two segments of a held anchor, so limits that can both be met settle
        // to a pose that meets both.
        const int k_ConstrainPasses = 3;

        /// <summary>
        /// Splits a rotation into pitch (nose up positive, -90 to 90), yaw (the heading, -180 to
        /// 180, 0 along +z) and roll (the bank about forward, -180 to 180, signed as a Euler z
        /// angle, so |roll| over 90 is upside down). Quaternion.Euler(-pitch, yaw, roll) gives the
        /// rotation back. A forward straight up or down takes its heading from the up axis, the
        /// same way the station is leveled.
        /// </summary>
        public static void Decompose(Quaternion rotation, out float pitch, out float yaw, out float roll)
        {
            var forward = rotation * Vector3.forward;
            var right = rotation * Vector3.right;
            // Atan2 rather than Asin, which loses most of its precision next to vertical.
            var level = Mathf.Sqrt(forward.x * forward.x + forward.z * forward.z);
            pitch = Mathf.Atan2(forward.y, level) * Mathf.Rad2Deg;

            var heading = LevelGrabTransformer.Flatten(rotation) * Vector3.forward;
            yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;

            // The pose with the same forward and no bank has its right level; roll is how far the
            // real right has turned from it towards the unbanked up, which is how Euler's z turns
            // right towards up.
            var levelRight = new Vector3(heading.z, 0f, -heading.x);
            var levelUp = Vector3.Cross(forward, levelRight);
            roll = Mathf.Atan2(Vector3.Dot(right, levelUp), Vector3.Dot(right, levelRight)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The rotation with its heading kept, its pitch within ±maxPitch and its roll within
        /// ±maxRoll. With maxRoll 0 the result is level sideways, an upside-down pose included.
        /// A rotation already within the rule comes back untouched.
        /// </summary>
        public static Quaternion ClampAngles(Quaternion rotation, SegmentTypeInfo rule)
        {
            if (rule == null)
                return rotation;

            Decompose(rotation, out var pitch, out var yaw, out var roll);
            var maxPitch = Mathf.Clamp(rule.maxPitch, 0f, 90f);
            var maxRoll = Mathf.Clamp(rule.maxRoll, 0f, 180f);
            if (Mathf.Abs(pitch) <= maxPitch + k_Tolerance && Mathf.Abs(roll) <= maxRoll + k_Tolerance)
                return rotation;

            return Quaternion.Euler(-Mathf.Clamp(pitch, -maxPitch, maxPitch), yaw, Mathf.Clamp(roll, -maxRoll, maxRoll));
        }

        /// <summary>
        /// The steepest the segment between the two poses climbs or drops anywhere along it, in
        /// degrees (0 to 90). poseIsEnd says whether pose is the segment's end (other its start)
        /// or its start.
        /// </summary>
        public static float SteepestSlope(Pose pose, Pose other, bool poseIsEnd, float tangentScale)
        {
            if (!GetCurve(pose, other, poseIsEnd, tangentScale, out var curve))
                return 0f;

            var steepest = 0f;
            var steepestAt = 0;
            for (var i = 0; i <= k_SlopeSamples; i++)
            {
                var slope = SlopeAt(curve, (float)i / k_SlopeSamples);
                if (slope > steepest)
                {
                    steepest = slope;
                    steepestAt = i;
                }
            }

            // Golden-section search for the crest between the best sample's neighbours; the
            // slope is smooth there, so this pins it far closer than the even samples do.
            var low = Mathf.Max(0f, (steepestAt - 1f) / k_SlopeSamples);
            var high = Mathf.Min(1f, (steepestAt + 1f) / k_SlopeSamples);
            const float k_Golden = 0.618034f;
            for (var i = 0; i < k_SlopeRefinements; i++)
            {
                var a = high - (high - low) * k_Golden;
                var b = low + (high - low) * k_Golden;
                var slopeA = SlopeAt(curve, a);
                var slopeB = SlopeAt(curve, b);
                steepest = Mathf.Max(steepest, Mathf.Max(slopeA, slopeB));
                if (slopeA > slopeB)
                    high = b;
                else
                    low = a;
            }
            return steepest;
        }

        /// <summary>
        /// Where the free end of a segment goes so the segment keeps its rule against the fixed
        /// end (other). A straight rule puts it on the fixed end's forward line, ahead of a start
        /// or behind an end, with the fixed end's rotation. Otherwise its angles are clamped and it
        /// is raised or lowered as little as it takes for the curve to stay within maxPitch.
        /// </summary>
        public static Pose ConstrainTo(Pose pose, Pose other, SegmentTypeInfo rule, bool poseIsEnd, float tangentScale)
        {
            if (rule == null || !rule.Constrained)
                return pose;

            if (rule.straight)
            {
                var forward = other.rotation * Vector3.forward;
                // Projecting onto the line lets a dragged end slide along it like a rail; the
                // distance runs ahead of a start, and back from an end.
                var sign = poseIsEnd ? 1f : -1f;
                var along = Mathf.Max(sign * Vector3.Dot(pose.position - other.position, forward), k_MinStraightLength);
                return new Pose(other.position + forward * (sign * along), other.rotation);
            }

            var result = new Pose(pose.position, ClampAngles(pose.rotation, rule));
            if (rule.maxPitch < 90f)
                result.position = LimitSlope(result, other, rule.maxPitch, poseIsEnd, tangentScale);
            return result;
        }

        /// <summary>
        /// The pose a held anchor may take between the segment arriving from `from` (ruleIn) and
        /// the one leaving to `to` (ruleOut, null when there is none). A null or unconstrained
        /// rule leaves that side free. A straight side only keeps the pose within its angles, so
        /// the piece isn't pinned to a neighbour's line: Settle brings that piece's free end onto
        /// the held anchor's line instead. When both sides can't be met, the arriving segment,
        /// which is the anchor's own piece, holds.
        /// </summary>
        public static Pose Constrain(Pose pose, SegmentTypeInfo ruleIn, Pose from, SegmentTypeInfo ruleOut, Pose to, float tangentScale)
        {
            var constrainIn = ruleIn != null && ruleIn.Constrained;
            var constrainOut = ruleOut != null && ruleOut.Constrained;
            if (!constrainOut)
                return constrainIn ? Hold(pose, from, ruleIn, true, tangentScale) : pose;
            if (!constrainIn)
                return Hold(pose, to, ruleOut, false, tangentScale);

            for (var pass = 0; pass < k_ConstrainPasses; pass++)
            {
                pose = Hold(pose, to, ruleOut, false, tangentScale);
                pose = Hold(pose, from, ruleIn, true, tangentScale);
            }
            return pose;
        }

        /// <summary>
        /// One side of a held anchor: a straight rule keeps only its angles, any other its whole
        /// rule.
        /// </summary>
        static Pose Hold(Pose pose, Pose other, SegmentTypeInfo rule, bool poseIsEnd, float tangentScale)
        {
            return rule.straight ? new Pose(pose.position, ClampAngles(pose.rotation, rule)) : ConstrainTo(pose, other, rule, poseIsEnd, tangentScale);
        }

        /// <summary>
        /// The free end's position with its height moved as little as it takes for the segment
        /// to stay within maxPitch. Only the height changes, so the end follows a dragged
        /// neighbour up or down and stays where it was put on the ground plan. When no height
        /// fits (a hairpin can be too steep at any height), the least steep one is used.
        /// </summary>
        static Vector3 LimitSlope(Pose pose, Pose other, float maxPitch, bool poseIsEnd, float tangentScale)
        {
            var wanted = pose.position.y;
            if (SlopeWithHeight(pose, wanted, other, poseIsEnd, tangentScale) <= maxPitch + k_Tolerance)
                return pose.position;

            // The allowed heights lie around the one the ends' own pitches lead to, within the
            // steepest rise over the horizontal gap; the wanted height bounds the other side.
            var gap = other.position - pose.position;
            gap.y = 0f;
            var searchSlope = Mathf.Min(maxPitch, k_MaxSearchSlope) * Mathf.Deg2Rad;
            var rise = gap.magnitude * Mathf.Sin(searchSlope) / Mathf.Cos(searchSlope);
            var low = Mathf.Min(wanted, other.position.y - rise);
            var high = Mathf.Max(wanted, other.position.y + rise);

            // The fixed end's own height is tried as well, since a level segment is the one most
            // likely to fit and the even samples may step over it.
            var closest = float.NaN;
            for (var i = -1; i <= k_HeightSamples; i++)
            {
                var height = i < 0 ? other.position.y : Mathf.Lerp(low, high, (float)i / k_HeightSamples);
                if (SlopeWithHeight(pose, height, other, poseIsEnd, tangentScale) <= maxPitch
                    && (float.IsNaN(closest) || Mathf.Abs(height - wanted) < Mathf.Abs(closest - wanted)))
                    closest = height;
            }

            var position = pose.position;
            if (float.IsNaN(closest))
            {
                position.y = FlattestHeight(pose, other, poseIsEnd, tangentScale, other.position.y - rise, other.position.y + rise);
                return position;
            }

            // Halves the span between a fitting height and the wanted one, which doesn't fit,
            // keeping the fitting side, so the result always fits.
            var fits = closest;
            var fails = wanted;
            for (var i = 0; i < k_HeightRefinements; i++)
            {
                var middle = (fits + fails) * 0.5f;
                if (SlopeWithHeight(pose, middle, other, poseIsEnd, tangentScale) <= maxPitch)
                    fits = middle;
                else
                    fails = middle;
            }
            position.y = fits;
            return position;
        }

        /// <summary>
        /// The height between low and high where the segment is least steep. It depends only on
        /// the fixed end and the free end's plan position and rotation, not on the free end's
        /// height, so an end put there stays there frame after frame.
        /// </summary>
        static float FlattestHeight(Pose pose, Pose other, bool poseIsEnd, float tangentScale, float low, float high)
        {
            var best = 0;
            var bestSlope = float.MaxValue;
            for (var i = 0; i <= k_HeightSamples; i++)
            {
                var slope = SlopeWithHeight(pose, Mathf.Lerp(low, high, (float)i / k_HeightSamples), other, poseIsEnd, tangentScale);
                if (slope < bestSlope)
                {
                    bestSlope = slope;
                    best = i;
                }
            }

            // Narrows in on the least steep height between the best sample's neighbours.
            var a = Mathf.Lerp(low, high, Mathf.Max(0f, best - 1f) / k_HeightSamples);
            var b = Mathf.Lerp(low, high, Mathf.Min(k_HeightSamples, best + 1f) / k_HeightSamples);
            for (var i = 0; i < k_HeightRefinements; i++)
            {
                var third = (b - a) / 3f;
                if (SlopeWithHeight(pose, a + third, other, poseIsEnd, tangentScale) < SlopeWithHeight(pose, b - third, other, poseIsEnd, tangentScale))
                    b -= third;
                else
                    a += third;
            }
            return (a + b) * 0.5f;
        }

        static float SlopeWithHeight(Pose pose, float height, Pose other, bool poseIsEnd, float tangentScale)
        {
            pose.position = new Vector3(pose.position.x, height, pose.position.z);
            return SteepestSlope(pose, other, poseIsEnd, tangentScale);
        }

        /// <summary>
        /// The control points of the segment's curve as TrackSplineConnector builds it: each
        /// handle along its anchor's forward, tangentScale times the distance between the two,
        /// which the connector shortens only where a nearer neighbour sits on the other side.
        /// False when the ends meet and there is no curve to judge.
        /// </summary>
        static bool GetCurve(Pose pose, Pose other, bool poseIsEnd, float tangentScale, out BezierCurve curve)
        {
            var start = poseIsEnd ? other : pose;
            var end = poseIsEnd ? pose : other;
            var handle = tangentScale * Vector3.Distance(start.position, end.position);
            curve = new BezierCurve
            {
                P0 = start.position,
                P1 = start.position + start.rotation * Vector3.forward * handle,
                P2 = end.position - end.rotation * Vector3.forward * handle,
                P3 = end.position,
            };
            return math.lengthsq(curve.P3 - curve.P0) > 1e-12f;
        }

        /// <summary>
        /// Slope of the curve's direction at t, in degrees; 0 where the curve momentarily stops
        /// (as at the ends with zero-length handles), since it points nowhere there.
        /// </summary>
        static float SlopeAt(BezierCurve curve, float t)
        {
            var direction = CurveUtility.EvaluateTangent(curve, t);
            var length = math.length(direction);
            if (length < 1e-6f)
                return 0f;
            return Mathf.Asin(Mathf.Clamp01(Mathf.Abs(direction.y) / length)) * Mathf.Rad2Deg;
        }
    }
}
