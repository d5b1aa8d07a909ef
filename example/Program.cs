/*
 * Drives the coaster scene from text commands, turning each one into simulated hand input followed
 * by a fixed run of frames. Main builds the scene, lets half a second of frames pass, then passes
 * every non-blank line to Host.Run until "quit" or the end of input. Run splits the line into
 * words and dispatches to one act per command. Each act moves a hand, fingertip or trigger, steps
 * PlayerLoop, puts the hand back and returns a one-line report built by Status, while Show
 * assembles the full multi-line state. Malformed numbers and missing arguments are caught in Run
 * and reported, so they do not end the session.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator.Example
{
    /// <summary>
    /// The host: builds the scene, runs its frames, and plays the player's hands from commands
    /// read one a line from standard input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Build returns with the scene already active, so its components have woken before the
            // first frame runs.
            var scene = Scene.Build();
            var host = new Host(scene, Console.Out);
            // Half a second of frames lets the scene run before the first command is read.
            host.Wait(0.5f);
            Console.WriteLine("Coaster creator. Commands: press, touch, grab, point, activate, slide, wait, show, quit.");
            string line;
            // ReadLine returns null at the end of input, which ends the loop just as "quit" does;
            // surrounding spaces are ignored in both checks.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Blank lines are skipped here; Run itself would report one as unreadable, because
                // its word array would be empty.
                if (line.Trim().Length > 0)
                    host.Run(line);
            }
        }
    }

    /// <summary>The player's hands, acting on the scene for as many frames as each act takes.</summary>
    public sealed class Host
    {
        readonly Scene m_Scene;
        /// <summary>
        /// Every report goes to this writer. Show's text is written as it is, since each of its
        /// lines already ends with a newline.
        /// </summary>
        readonly System.IO.TextWriter m_Out;
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so "0.5" reads the same
        /// whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo k_Invariant = CultureInfo.InvariantCulture;

        public Host(Scene scene, System.IO.TextWriter output)
        {
            m_Scene = scene;
            m_Out = output;
        }

        public void Run(string line)
        {
            // RemoveEmptyEntries drops the gaps left by runs of spaces, so "grab  anchor1 0 1 0"
            // still yields five words.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest rejoins the arguments with single spaces, for the commands that take one name.
            var rest = string.Join(" ", words.Skip(1));
            try
            {
                // An empty word array throws IndexOutOfRangeException here, and the filter below
                // reports it.
                switch (words[0])
                {
                    case "press": Say(Press(rest)); break;
                    case "touch": Say(Touch(rest)); break;
                    case "grab": Say(Grab(words.Skip(1).ToArray())); break;
                    case "point": Say(Point(rest)); break;
                    case "activate": Say(Activate()); break;
                    // slide reads a 1-based row and a fraction of the bar, e.g. "slide 2 0.5"; a
                    // missing argument or a non-number lands in the catch.
                    case "slide": Say(Slide(int.Parse(words[1], k_Invariant), float.Parse(words[2], k_Invariant))); break;
                    case "wait": Wait(float.Parse(words[1], k_Invariant)); Say("waited " + words[1] + " s"); break;
                    case "show": m_Out.Write(Show()); break;
                    default: Say("unknown command: " + words[0]); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Say("can't read: " + line);
            }
        }

        void Say(string text) => m_Out.WriteLine(text);

        public void Wait(float seconds) => PlayerLoop.RunSeconds(seconds);

        /// <summary>Points the right hand's ray at a button and pulls the trigger.</summary>
        public string Press(string name)
        {
            TrackEndButton button = name switch
            {
                "add" => m_Scene.builder.addButton,
                "remove" => m_Scene.builder.removeButton,
                "link" => m_Scene.builder.linkButton,
                "run" => m_Scene.runButton.GetComponent<TrackEndButton>(),
                "ride" => m_Scene.rideButton.GetComponent<TrackEndButton>(),
                _ => null,
            };
            if (button == null)
                return "no button called " + name;
            if (!button.gameObject.activeInHierarchy)
                return "the " + name + " button isn't showing";
            var hand = m_Scene.rightHand;
            // The ray is aimed and held for one frame before the trigger goes down, then the
            // trigger is held for exactly one frame and released, giving a single press.
            hand.PointAt(button.GetComponent<XRSimpleInteractable>());
            PlayerLoop.RunFrame();
            hand.activateInput.SetPerformed(true);
            PlayerLoop.RunFrame();
            hand.activateInput.SetPerformed(false);
            // Clearing the aim stops the ray from staying on the button during later commands.
            hand.PointAt(null);
            // The buttons take one press per 0.4 s.
            Wait(0.5f);
            return "pressed " + name + ": " + Status();
        }

        /// <summary>Puts the right hand's fingertip on a panel button, then takes it away.</summary>
        public string Touch(string name)
        {
            // Panels are searched in order: palette, coaster types, then debug. The first panel
            // with a matching button wins.
            var target = FindButton(m_Scene.palette.transform, name) ?? FindButton(m_Scene.typePanel.transform, name)
                ?? FindButton(m_Scene.debugPanel.transform, name);
            if (target == null)
                return "no button called " + name + " is showing";
            var poke = m_Scene.rightPoke;
            // The fingertip's local position is saved so it can be put back after the touch.
            var rest = poke.transform.localPosition;
            // A poke button's collider lies just in front of its face; the palette's face is the surface.
            var point = target.TryGetComponent(out BoxCollider box) ? target.TransformPoint(box.center) : target.position;
            poke.MovePokePoint(point);
            // The tip stays on the button for two frames and is then snapped back, which makes one
            // touch.
            PlayerLoop.RunFrames(2);
            poke.transform.localPosition = rest;
            Wait(0.5f);
            return "touched " + name + ": " + Status() + Message();
        }

        /// <summary>
        /// Returns the first descendant with exactly this name that either has a TrackEndButton or
        /// is a child of an object named "Content". The panel itself never matches, even if it
        /// shares the name.
        /// </summary>
        static Transform FindButton(Transform panel, string name)
        {
            foreach (var t in panel.GetComponentsInChildren<Transform>())
                if (t.name == name && t != panel && (t.GetComponent<TrackEndButton>() != null || t.parent.name == "Content"))
                    return t;
            return null;
        }

        /// <summary>Takes hold of the station or an anchor with the right hand, moves it there and lets go.</summary>
        public string Grab(string[] args)
        {
            // args[0] names the target, args[1..3] give the world position, and args[4..6]
            // optionally give pitch, yaw and roll in degrees. Fewer than four arguments throw
            // IndexOutOfRangeException, which Run reports.
            var target = Find(args[0]);
            var grab = target != null ? target.GetComponent<XRGrabInteractable>() : null;
            if (grab == null)
                return "nothing to grab called " + args[0];
            var position = new Vector3(Number(args[1]), Number(args[2]), Number(args[3]));
            // Without explicit angles, the target's current pitch, yaw and roll from Decompose are
            // used to build the end rotation.
            SegmentConstraints.Decompose(target.rotation, out var pitch, out var yaw, out var roll);
            if (args.Length >= 7)
            {
                pitch = Number(args[4]);
                yaw = Number(args[5]);
                roll = Number(args[6]);
            }
            var rotation = Quaternion.Euler(-pitch, yaw, roll);

            var hand = m_Scene.rightHand.transform;
            var home = hand.localPosition;
            // The hand is put exactly on the target so that Select can take hold of it; if it
            // can't, the hand goes home and nothing moves.
            hand.SetPositionAndRotation(target.position, target.rotation);
            if (!m_Scene.rightHand.Select(grab))
            {
                hand.localPosition = home;
                return "can't take hold of " + args[0];
            }
            var from = new Pose(hand.position, hand.rotation);
            const int frames = 36;
            // Over 36 frames the hand moves and turns in even steps from where it took hold. i
            // runs from 1 to 36, so the last frame lands exactly on the requested pose (36/36 =
            // 1).
            for (var i = 1; i <= frames; i++)
            {
                hand.SetPositionAndRotation(Vector3.Lerp(from.position, position, i / (float)frames), Quaternion.Slerp(from.rotation, rotation, i / (float)frames));
                PlayerLoop.RunFrame();
            }
            // The target is let go first, then the hand returns to its rest pose.
            m_Scene.rightHand.Select(null);
            hand.localPosition = home;
            hand.localRotation = Quaternion.identity;
            Wait(0.3f);
            // The reported pose is read back from the target after release and a short wait, so it
            // shows where the scene left the target rather than the numbers that were asked for.
            return "moved " + args[0] + " to " + Describe(target) + ": " + Status();
        }

        /// <summary>Aims the right hand's ray at a piece, an anchor, the station, or nothing.</summary>
        public string Point(string name)
        {
            XRBaseInteractable target = null;
            if (name != "nothing")
            {
                // "piece3" looks up the selector's child "Segment 3". Any other name, including a
                // "piece" name without an integer after it, goes through Find, which resolves only
                // the station and anchors.
                target = name.StartsWith("piece") && int.TryParse(name.Substring(5), out var piece)
                    ? m_Scene.selector.transform.Find("Segment " + piece)?.GetComponent<XRBaseInteractable>()
                    : Find(name)?.GetComponent<XRBaseInteractable>();
                // Inactive or disabled interactables are refused, as well as unknown names.
                if (target == null || !target.isActiveAndEnabled)
                    return "nothing to point at called " + name;
            }
            // Pointing at "nothing" passes null, which clears the ray's aim.
            m_Scene.rightHand.PointAt(target);
            PlayerLoop.RunFrames(2);
            return "pointing at " + name;
        }

        /// <summary>Pulls the right hand's trigger once.</summary>
        public string Activate()
        {
            // Acts on whatever the right ray is aimed at from an earlier point command. The
            // trigger is held for one frame, then two more frames pass before Status is read.
            var input = m_Scene.rightHand.activateInput;
            input.SetPerformed(true);
            PlayerLoop.RunFrame();
            input.SetPerformed(false);
            PlayerLoop.RunFrames(2);
            return "activated: " + Status();
        }

        /// <summary>Holds the left hand's grab button on a settings slider and drags it along its bar.</summary>
        public string Slide(int row, float fraction)
        {
            var panel = m_Scene.settingsPanel.transform;
            // Rows are numbered from 1 here but named from 0 in the panel, so row 2 is
            // "Content/Row 1".
            var root = panel.Find("Content/Row " + (row - 1));
            if (root == null || !root.gameObject.activeInHierarchy)
                return "no slider on row " + row;
            var bar = root.Find("Bar");
            var knob = root.Find("Knob");
            // The bar's ends are its centre x plus or minus half its x scale; a bar at x 0 with
            // scale 0.2 spans -0.1 to 0.1.
            var left = bar.localPosition.x - bar.localScale.x * 0.5f;
            var right = bar.localPosition.x + bar.localScale.x * 0.5f;
            var poke = m_Scene.leftPoke;
            var rest = poke.transform.localPosition;
            var grab = m_Scene.leftHand.selectInput;
            var start = knob.localPosition.x;
            // LerpUnclamped lets a fraction below 0 or above 1 aim past the bar's ends; with the
            // bar above, a fraction of 0.5 gives x 0 and 1.5 gives x 0.2.
            var end = Mathf.LerpUnclamped(left, right, fraction);
            const int frames = 12;
            // Thirteen frames, with i from 0 to 12. The first puts the tip on the knob's current x
            // and the last on the target, and grab is held on every frame so the drag is unbroken.
            for (var i = 0; i <= frames; i++)
            {
                var x = Mathf.LerpUnclamped(start, end, i / (float)frames);
                // The point is built in the row's local frame, offset by -0.002 on z, then
                // converted through the panel's transform into world space.
                poke.MovePokePoint(panel.TransformPoint(root.localPosition + new Vector3(x, bar.localPosition.y, -0.002f)));
                grab.SetPerformed(true);
                PlayerLoop.RunFrame();
            }
            // Grab is released and the tip returned, and two more frames run before the row's
            // Label and Value texts are read for the report.
            grab.SetPerformed(false);
            poke.transform.localPosition = rest;
            PlayerLoop.RunFrames(2);
            return "slid row " + row + ": " + Label(root.Find("Label")) + " " + Label(root.Find("Value"));
        }

        static float Number(string text) => float.Parse(text, k_Invariant);

        Transform Find(string name)
        {
            if (name == "station")
                return m_Scene.builder.station;
            // "anchor2" gives anchors[1]. Zero, a number beyond the count, or no number at all
            // returns null.
            if (name.StartsWith("anchor") && int.TryParse(name.Substring(6), out var index) && index >= 1 && index <= m_Scene.builder.anchors.Count)
                return m_Scene.builder.anchors[index - 1];
            return null;
        }

        /// <summary>
        /// A missing transform, or one without text, gives an empty string rather than null.
        /// </summary>
        static string Label(Transform t) => t != null && t.TryGetComponent(out TMP_Text text) ? text.text : "";

        string Message()
        {
            var message = Label(m_Scene.typePanel.transform.Find("Message"));
            // The message goes on an indented line of its own, and only when the type panel shows
            // one.
            return message.Length > 0 ? "\n  " + message : "";
        }

        static string Describe(Transform t)
        {
            SegmentConstraints.Decompose(t.rotation, out var pitch, out var yaw, out var roll);
            return Format(t.position) + " pitch " + Degrees(pitch) + " yaw " + Degrees(yaw) + " roll " + Degrees(roll);
        }

        // Whole degrees, without a minus sign on a rounded zero.
        static string Degrees(float angle)
        {
            // Mathf.Round can return negative zero: -0.3 rounds to -0, which would print as "-0".
            // That value compares equal to 0f, so positive zero is printed instead.
            var whole = Mathf.Round(angle);
            return (whole == 0f ? 0f : whole).ToString("0", k_Invariant);
        }

        static string Format(Vector3 v) => string.Format(k_Invariant, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>
        /// Speed and force are added only for segment types whose info says they exist, so a type
        /// with neither shows just its name.
        /// </summary>
        static string Segment(SegmentSettings segment)
        {
            var info = SegmentTypes.Get(segment.type);
            var text = info.name;
            if (info.speed.Exists)
                text += string.Format(k_Invariant, ", speed {0:0.0} m/s", segment.speed);
            if (info.force.Exists)
                text += string.Format(k_Invariant, ", force {0:0.0} m/s²", segment.force);
            return text;
        }

        string Selection()
        {
            var selector = m_Scene.selector;
            if (selector.StationSelected)
                return "station";
            if (selector.Selected == null)
                return "none";
            // A selected anchor is reported by its 1-based position. A selection that isn't an
            // anchor is numbered one past the last anchor, so with three anchors it reads "piece
            // 4".
            var index = m_Scene.builder.anchors.IndexOf(selector.Selected.transform);
            return "piece " + (index >= 0 ? index + 1 : m_Scene.builder.anchors.Count + 1);
        }

        string TrainState()
        {
            var train = m_Scene.train;
            // A train that isn't running is "parked" whatever BackInStation says; BackInStation is
            // only consulted while the train runs.
            var state = !train.IsRunning ? "parked" : train.BackInStation ? "back in the station" : "running";
            return string.Format(k_Invariant, "{0}, distance {1:0.00} m, speed {2:0.00} m/s", state, train.Distance, train.Velocity);
        }

        /// <summary>One line: how many anchors, closed, next piece, selection, the train.</summary>
        public string Status()
        {
            var builder = m_Scene.builder;
            // The coaster type's display name is lowercased, and every part is joined with commas
            // into one line with no line break.
            return builder.anchors.Count + " anchors, " + (builder.closed ? "closed" : "open") + ", "
                + CoasterTypes.Get(builder.coasterType).name.ToLower() + ", next " + Segment(builder.nextSegment)
                + ", selected " + Selection() + ", train " + TrainState();
        }

        /// <summary>The whole state, as the player would read it off the scene.</summary>
        public string Show()
        {
            var builder = m_Scene.builder;
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < builder.anchors.Count; i++)
            {
                var anchor = builder.anchors[i];
                // Each anchor line carries its pose and the settings of the TrackPiece on that
                // anchor, numbered from 1 as the anchor names in commands are.
                text.AppendLine("anchor" + (i + 1) + " " + Describe(anchor) + ": " + Segment(anchor.GetComponent<TrackPiece>().segment));
            }
            // A closed track has one more piece, on the station entry, that no anchor holds.
            if (builder.closed)
                text.AppendLine("closing piece: " + Segment(builder.stationEntry.GetComponent<TrackPiece>().segment));
            text.AppendLine(Status());
            var frames = builder.connector.GetComponent<TrackFrames>();
            var trackMesh = builder.connector.GetComponent<MeshFilter>().sharedMesh;
            long triangles = 0;
            // Each submesh's index count divided by three gives its triangles, and the total is
            // kept in a long.
            for (var i = 0; i < trackMesh.subMeshCount; i++)
                triangles += trackMesh.GetIndexCount(i) / 3;
            text.AppendLine(string.Format(k_Invariant, "track {0:0.00} m, {1} triangles in {2} submeshes, supports {3} triangles",
                frames.Length, triangles, trackMesh.subMeshCount, m_Scene.supports.TriangleCount));
            var station = m_Scene.station;
            text.AppendLine(string.Format(k_Invariant, "station {0:0.00} m at {1}, entry {2:0.0} m/s, exit {3:0.0} m/s, {4} cars",
                station.Length, Describe(station.transform), station.entrySpeed, station.exitSpeed, station.carCount));
            text.AppendLine("train " + TrainState() + ", " + m_Scene.train.cars.Count + " cars");
            text.AppendLine("player camera at " + Format(m_Scene.origin.Camera.transform.position));
            // Only labels on active objects are found, and empty ones are skipped. Line breaks
            // become " | " so each label stays on one line.
            foreach (var label in m_Scene.root.GetComponentsInChildren<TMP_Text>())
                if (label.text.Length > 0)
                    text.AppendLine("label " + label.transform.parent?.name + "/" + label.name + ": " + label.text.Replace("\n", " | "));
            return text.ToString();
        }
    }
}
