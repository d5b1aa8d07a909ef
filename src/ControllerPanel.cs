using TMPro;
using UnityEngine;
using UnityEngine.XR;

namespace BrameNix.CoasterCreator
{
    // A panel strapped to the palm side of a controller's wrist, pressed with the other hand's
    // poke point. Panel classes subclass this to describe what their own buttons do.
    public abstract class ControllerPanel : MonoBehaviour
    {
        [Tooltip("Where the panel sits, in the controller's local space (meters). Negative Z is back toward the wrist.")]
        public Vector3 offset = new Vector3(0f, 0.025f, -0.11f);

        [Tooltip("Panel rotation in the controller's local space. (90, 0, 0) lies flat on top of the wrist; smaller X tilts it back toward the face.")]
        public Vector3 rotation = new Vector3(60f, 0f, 0f);

        public TrackBuilder builder;
        public TrackSegmentSelector selector;

        [Tooltip("Poke point of the other controller, which presses this panel.")]
        public Transform pokeTip;

        [Header("Touch")]
        [Tooltip("The poke point counts as touching within this distance in front of the surface, in meters.")]
        public float touchDistance = 0.006f;

        [Tooltip("After a press, the poke point must pull back this far before the next press, in meters.")]
        public float releaseDistance = 0.02f;

        [Header("Materials")]
        public Material panelMaterial;
        public Material buttonMaterial;
        public Material accentMaterial;

        protected Transform Content { get; private set; }
        /// <summary>
        /// With no builder the content is always shown; otherwise only while building.
        /// </summary>
        protected virtual bool ShowContent => builder == null || builder.Editing;

        protected const float k_MetersPerPoint = 0.1f;

        protected virtual void Awake()
        {
            // Content is created in Awake, so LateUpdate and subclasses may rely on it existing
            // from the first frame.
            Content = new GameObject("Content").transform;
            Content.gameObject.layer = gameObject.layer;
            Content.SetParent(transform, false);
        }

        // The panel is generated as a child of the hand, so the rig's own motion carries it;
        // the offset and rotation are reapplied after, in case anything else moves it.
        protected virtual void LateUpdate()
        {
            transform.localPosition = offset;
            transform.localRotation = Quaternion.Euler(rotation);

            bool show = ShowContent;
            // Only toggles on a change, so SetActive is not called every frame.
            if (Content.gameObject.activeSelf != show)
            {
                Content.gameObject.SetActive(show);
            }
        }

        // The poke point's position in the panel's own space, where z is height above the
        // surface (negative is below it) and x and y run across it. Scaled like the panel.
        protected bool TryGetTip(out Vector3 tip)
        {
            tip = Vector3.zero;
            if (pokeTip == null || !pokeTip.gameObject.activeInHierarchy)
            {
                return false;
            }

            // InverseTransformPoint folds in the panel's own scale, so these coordinates match the
            // panel's local units rather than world meters unless the panel is unscaled.
            tip = transform.InverseTransformPoint(pokeTip.position);
            return true;
        }

        // The tip is close to the surface, either just poking through it or resting on it once
        // pressed. The poke point is at the index fingertip and the surface is the flat panel,
        // so the tip can never get any closer than the thickness of the finger itself poking
        // through. An explicit bound on being past the surface has to allow for that, or no
        // button would ever register a press.
        protected bool AtSurface(Vector3 tip)
        {
            // The lower bound lets the fingertip sink up to touchDistance past the surface and
            // still count; the upper bound of 0.03 keeps a tip hovering well above the panel from
            // counting as touching.
            return tip.z > -touchDistance && tip.z < 0.03f;
        }

        // The tip is within a rectangle centered at the given point, which is in meters, across
        // the panel from the panel's own origin in its local space.
        protected static bool Inside(Vector3 tip, Vector2 center, Vector2 size)
        {
            return Mathf.Abs(tip.x - center.x) <= size.x * 0.5f
                && Mathf.Abs(tip.y - center.y) <= size.y * 0.5f;
        }

        // A flat quad, slightly above the panel so it never fights the panel for depth.
        protected static Transform CreateQuad(Transform parent, string name, Vector2 center,
            Vector2 size, float lift, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is removed so the poke point never collides with
            // decoration; presses are found by distance tests, not physics.
            Destroy(go.GetComponent<Collider>());
            go.name = name;

            Transform t = go.transform;
            t.SetParent(parent, false);
            // Local negative Z is toward the viewer here, so lift raises the quad off the panel's
            // face.
            t.localPosition = new Vector3(center.x, center.y, -lift);
            t.localScale = new Vector3(size.x, size.y, 1f);

            SetupRenderer(go, material);
            return t;
        }

        // A small flattened sphere standing up from the panel.
        protected static Transform CreateDot(Transform parent, string name, float diameter,
            float lift, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = name;

            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, 0f, -lift);
            // Z is scaled to 40% of the diameter, so a 0.01 m dot stands 0.004 m deep.
            t.localScale = new Vector3(diameter, diameter, diameter * 0.4f);

            SetupRenderer(go, material);
            return t;
        }

        private static void SetupRenderer(GameObject go, Material material)
        {
            // Takes the parent's layer, so the parent must already be set before this is called.
            go.layer = go.transform.parent.gameObject.layer;

            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // A label centered at the given point, its font size set from a height in meters.
        protected static TextMeshPro CreateText(Transform parent, string name, Vector2 center,
            Vector2 size, float height, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);

            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            tmp.rectTransform.sizeDelta = size;
            tmp.rectTransform.localPosition = new Vector3(center.x, center.y, -0.002f);
            // Font size is in points at k_MetersPerPoint meters each, so a 0.018 m height gives
            // size 0.18.
            tmp.fontSize = height / k_MetersPerPoint;
            tmp.alignment = alignment;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.color = Color.white;
            return tmp;
        }
    }
}
