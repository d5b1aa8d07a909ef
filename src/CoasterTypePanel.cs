/*
 * Builds a row of world-space type buttons at runtime, one per entry of CoasterTypes.All. Each
 * button has a collider, a tile quad, an optional icon and a name label beneath it, and a wrapping
 * message line sits above the row. A press asks the builder to switch type, and the result or
 * refusal appears in the message, which Update clears after a timer. Update also marks the
 * builder's current type with the active tile each frame and dims icons of unavailable types
 * through one shared property block.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Picks the coaster type - steel, wooden, hanging and so on - with a row of buttons.
    ///
    /// The type can only change while editing; when the builder refuses the change, the panel
    /// says why and selects the piece that stood in the way.
    /// </summary>
    public class CoasterTypePanel : MonoBehaviour
    {
        // Meters per point of world-space text size.
        const float k_MetersPerPoint = 0.1f;

        public TrackBuilder builder;
        public TrackSegmentSelector selector;

        [Tooltip("One icon per coaster type, in the order Steel, Wooden, Hanging, Flying, Hybrid, Water.")]
        public Material[] iconMaterials = new Material[0];

        [Header("Layout (meters)")]
        public float buttonSize = 0.06f;
        public float buttonGap = 0.015f;
        public float labelHeight = 0.011f;
        [Tooltip("How long a warning stays up, in seconds.")]
        public float messageTime = 6f;

        [Header("Materials")]
        [Tooltip("See-through tile behind each icon.")]
        public Material tileMaterial;
        [Tooltip("Tile behind the current coaster type.")]
        public Material activeTileMaterial;
        [Tooltip("Layer for the buttons, so the hands can poke them without grabbing.")]
        public int buttonLayer = 7;

        /// <summary>
        /// These arrays are parallel to CoasterTypes.All by index. An icon slot stays null when no
        /// icon material was given for that type.
        /// </summary>
        Renderer[] m_Faces;
        Renderer[] m_Icons;
        TextMeshPro m_Message;
        float m_MessageTimer;
        MaterialPropertyBlock m_DimBlock;

        void Awake()
        {
            var count = CoasterTypes.All.Length;
            // With six types and the defaults, the row is 6 × 0.06 + 5 × 0.015 = 0.435 m wide, and
            // each label cell is 0.0198 m tall.
            var rowWidth = count * buttonSize + (count - 1) * buttonGap;
            var cellHeight = labelHeight * 1.8f;
            var rowHeight = buttonSize + cellHeight;

            m_DimBlock = new MaterialPropertyBlock();
            m_DimBlock.SetColor("_BaseColor", new Color(1f, 1f, 1f, 0.2f));
            m_Faces = new Renderer[count];
            m_Icons = new Renderer[count];

            // Raising the buttons by 0.0099 m centers the whole block, buttons plus labels, on the
            // panel origin: button tops land at +0.0399 and label bottoms at -0.0399.
            var rowCenterY = rowHeight * 0.5f - buttonSize * 0.5f;
            for (var i = 0; i < count; i++)
            {
                var type = CoasterTypes.All[i];
                var info = CoasterTypes.Get(type);
                // Button centers step by size plus gap from the left edge. With the defaults the
                // first sits at x -0.1875 and the sixth at +0.1875.
                var x = -rowWidth * 0.5f + buttonSize * 0.5f + i * (buttonSize + buttonGap);
                CreateButton(type, new Vector2(x, rowCenterY), i);

                var label = CreateText("Label " + type, new Vector2(x, rowCenterY - buttonSize * 0.5f - cellHeight * 0.5f),
                    new Vector2(buttonSize + buttonGap, cellHeight), labelHeight);
                label.text = info.name;
            }

            // With the defaults the message box's bottom edge sits 0.01 m above the button tops.
            // Bottom alignment makes wrapped lines grow upward, away from the buttons.
            m_Message = CreateText("Message", new Vector2(0, rowHeight * 0.5f + 0.035f),
                new Vector2(rowWidth + 0.1f, 0.05f), labelHeight * 1.3f);
            m_Message.textWrappingMode = TextWrappingModes.Normal;
            m_Message.alignment = TextAlignmentOptions.Bottom;
            m_Message.text = "";
        }

        // ----- Build ------------------------------------------------------------------------

        void CreateButton(CoasterType type, Vector2 center, int index)
        {
            var button = new GameObject(CoasterTypes.Get(type).name);
            button.layer = buttonLayer;
            button.transform.SetParent(transform, false);
            button.transform.localPosition = new Vector3(center.x, center.y, 0);

            var collider = button.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, 0, -0.003f);
            collider.size = new Vector3(buttonSize, buttonSize, 0.006f);
            var handle = button.AddComponent<TrackEndButton>();
            handle.pressOnTouch = true;
            handle.hoverScale = 1f;
            handle.Pressed += () => OnPressed(type);

            m_Faces[index] = CreateQuad(button.transform, "Tile", buttonSize, 0f, tileMaterial);
            // Icons pair with types by index, so iconMaterials must follow the order of
            // CoasterTypes.All.
            if (index < iconMaterials.Length && iconMaterials[index] != null)
                m_Icons[index] = CreateQuad(button.transform, "Icon", buttonSize * 0.8f, 0.002f, iconMaterials[index]);
        }

        static Renderer CreateQuad(Transform parent, string name, float size, float lift, Material material)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.name = name;
            quad.layer = parent.gameObject.layer;
            quad.transform.SetParent(parent, false);
            // Negative z moves the quad off the tile along -Z, so the icon at 0.002 sits apart
            // from the tile at 0.
            quad.transform.localPosition = new Vector3(0, 0, -lift);
            quad.transform.localScale = new Vector3(size, size, 1f);
            var renderer = quad.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        TextMeshPro CreateText(string name, Vector2 center, Vector2 size, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var text = go.AddComponent<TextMeshPro>();
            text.rectTransform.sizeDelta = size;
            text.rectTransform.localPosition = new Vector3(center.x, center.y, -0.002f);
            // At 0.1 m per point, a 0.011 m label height becomes a font size of 0.11.
            text.fontSize = height / k_MetersPerPoint;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.color = Color.white;
            return text;
        }

        // ----- Behavior ---------------------------------------------------------------------

        void OnPressed(CoasterType type)
        {
            // Presses on greyed-out types, or with no builder, do nothing and show no message.
            if (builder == null || !CoasterTypes.Get(type).available)
                return;
            if (!builder.Editing)
            {
                ShowMessage("Stop the test run before changing the coaster type.", false);
                return;
            }

            // On refusal the builder hands back a reason and possibly the piece in the way. The
            // rider sees the reason, and that piece is selected only when both a selector and a
            // piece exist.
            if (builder.SetCoasterType(type, out var reason, out var removed))
            {
                ShowMessage("Switched to " + CoasterTypes.Get(type).name + ".", true);
                return;
            }

            ShowMessage(reason, false);
            // Point the rider at the piece that kept the type from changing.
            if (selector != null && removed != null)
                selector.Select(removed);
        }

        void ShowMessage(string text, bool good)
        {
            m_Message.text = text;
            m_Message.color = good ? new Color(0.45f, 1f, 0.5f) : new Color(1f, 0.45f, 0.35f);
            // Confirmations clear after 2.5 s and warnings after messageTime; each new message
            // restarts the timer.
            m_MessageTimer = good ? 2.5f : messageTime;
        }

        void Update()
        {
            // The timer only counts down while positive, so the text is blanked once when it
            // crosses zero and not again until another message is shown.
            if (m_MessageTimer > 0f && (m_MessageTimer -= Time.deltaTime) <= 0f)
                m_Message.text = "";

            // The type is read every frame, so the highlight follows changes made elsewhere. With
            // no builder, Steel is shown as current.
            var current = builder != null ? builder.coasterType : CoasterType.Steel;
            for (var i = 0; i < m_Faces.Length; i++)
            {
                var type = CoasterTypes.All[i];
                var available = CoasterTypes.Get(type).available;
                var material = type == current ? activeTileMaterial : tileMaterial;
                if (m_Faces[i].sharedMaterial != material)
                    m_Faces[i].sharedMaterial = material;
                // A null block clears the override, while the dim block replaces the icon's
                // _BaseColor with white at 0.2 alpha.
                if (m_Icons[i] != null)
                    m_Icons[i].SetPropertyBlock(available ? null : m_DimBlock);
            }
        }
    }
}
