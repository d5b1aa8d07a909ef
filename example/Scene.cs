/*
 * Builds the whole coaster scene in code: an XR rig with two hands, the station and its kit, the
 * track's spline and mesh components, the train with a car set per coaster type, the builder with
 * its buttons and anchor template, the wrist and floating panels, and the debug board with
 * lighting and a ground shadow. Build keeps the root inactive while Populate creates objects and
 * assigns their cross references, then switches it on once. Populate's order matters, because some
 * helpers read fields set earlier: the train before the run buttons, and the builder and selector
 * before the panels and the anchor template.
 */
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Splines;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator.Example
{
    /// <summary>
    /// The game's scene, wired as the Unity scene would be: every object is made and given its
    /// references under an inactive root, then the root is switched on, so Awake and OnEnable see
    /// their fields set as they would after a scene load. Art is blank placeholders.
    /// </summary>
    public sealed class Scene
    {
        /// <summary>
        /// These public fields are the handles Host uses to find and drive each part of the scene
        /// after Build.
        /// </summary>
        public GameObject root;
        public TrackBuilder builder;
        public CoasterStation station;
        public TrackTrain train;
        public TrackSplineConnector connector;
        public TrackMeshBuilder trackMesh;
        public TrackSupports supports;
        public TrackSegmentSelector selector;
        public TestRunButton runButton;
        public TestRunButton rideButton;
        public XROrigin origin;
        public NearFarInteractor leftHand;
        public NearFarInteractor rightHand;
        public XRPokeInteractor leftPoke;
        public XRPokeInteractor rightPoke;
        public TrackTypePalette palette;
        public TrackSettingsPanel settingsPanel;
        public CoasterTypePanel typePanel;
        public DebugPanel debugPanel;
        public FpsCounter fpsCounter;
        public GroundShadowSnapshot groundShadow;
        public Light sun;
        public Transform spawnPoint;

        /// <summary>
        /// The Universal Render Pipeline Lit shader is looked up once and shared by every material
        /// this class makes.
        /// </summary>
        static readonly Shader s_Shader = Shader.Find("Universal Render Pipeline/Lit");

        public static Scene Build()
        {
            // A new GameObject starts active, so the root is switched off right away, before any
            // component is added beneath it.
            var scene = new Scene { root = new GameObject("Scene") };
            scene.root.SetActive(false);
            scene.Populate();
            scene.root.SetActive(true);
            return scene;
        }

        /// <summary>
        /// DestroyImmediate removes the root and everything under it at once, rather than at the
        /// end of the frame.
        /// </summary>
        public void Destroy() => Object.DestroyImmediate(root);

        void Populate()
        {
            // Templates stay under an inactive root, as prefab assets that are never in play.
            var prefabs = Child(root.transform, "Prefabs", Vector3.zero);
            prefabs.gameObject.SetActive(false);

            var panelMaterial = Material("Panel", new Color(0.1f, 0.1f, 0.12f, 0.9f));
            var buttonMaterial = Material("Button", new Color(0.3f, 0.3f, 0.35f));
            var accentMaterial = Material("Accent", new Color(1f, 0.6f, 0.1f));

            // The player: a rig with the headset camera and two hands, each with a ray and a fingertip.
            var rig = Child(root.transform, "XR Origin", new Vector3(0f, 0f, -1.2f));
            // The XROrigin's camera is set to the head camera below. The head sits 1.6 up inside
            // the offset, and the rig stands 1.2 back from the station.
            origin = rig.gameObject.AddComponent<XROrigin>();
            rig.gameObject.AddComponent<CharacterController>();
            var offset = Child(rig, "Camera Offset", Vector3.zero);
            var head = Child(offset, "Main Camera", new Vector3(0f, 1.6f, 0f));
            head.gameObject.tag = "MainCamera";
            origin.Camera = head.gameObject.AddComponent<Camera>();
            // The hands sit 0.2 to either side of centre; each call hands back its fingertip poke
            // interactor through the out parameter.
            leftHand = Hand(offset, "Left Hand", -0.2f, out leftPoke);
            rightHand = Hand(offset, "Right Hand", 0.2f, out rightPoke);

            // The station, which the track leaves from and comes back to.
            var stationRoot = Child(root.transform, "Station", new Vector3(0f, 0.15f, 0f));
            var entry = Child(stationRoot, "Entry", Vector3.zero);
            var exit = Child(stationRoot, "Exit", new Vector3(0f, 0f, 0.4f));
            // Entry and exit lie 0.4 apart along z inside the station root, which is raised 0.15.
            station = stationRoot.gameObject.AddComponent<CoasterStation>();
            station.entry = entry;
            station.exit = exit;
            var model = Child(stationRoot, "Model", Vector3.zero);
            station.model = model.gameObject.AddComponent<MeshFilter>();
            model.gameObject.AddComponent<MeshRenderer>();
            // The station's grab volume is a 0.3 by 0.2 by 0.8 box, which is also given to the
            // station as its only grab collider.
            var grabCollider = stationRoot.gameObject.AddComponent<BoxCollider>();
            grabCollider.size = new Vector3(0.3f, 0.2f, 0.8f);
            station.grabColliders = new[] { grabCollider };
            var deck = Material("Deck", new Color(0.5f, 0.5f, 0.5f));
            var roof = Material("Roof", new Color(0.6f, 0.2f, 0.2f));
            var rail = Material("Railing", new Color(0.8f, 0.8f, 0.8f));
            // Each kit part is one placeholder box given by centre and size. The platform and
            // walkway parts mirror each other across x, e.g. the rails at -0.14 and 0.14.
            station.deck = Kit("Deck", new Vector3(0f, -0.03f, 0f), new Vector3(0.3f, 0.01f, 0.2f), deck);
            station.roof = Kit("Roof", new Vector3(0f, 0.2f, 0f), new Vector3(0.32f, 0.005f, 0.2f), roof);
            station.platformRail = Kit("Platform rail", new Vector3(-0.14f, 0.01f, 0f), new Vector3(0.004f, 0.004f, 0.2f), rail);
            station.walkwayRail = Kit("Walkway rail", new Vector3(0.14f, 0.01f, 0f), new Vector3(0.004f, 0.004f, 0.2f), rail);
            station.platformRailingPost = Kit("Platform railing post", new Vector3(-0.14f, -0.01f, 0f), new Vector3(0.003f, 0.04f, 0.003f), rail);
            station.walkwayRailingPost = Kit("Walkway railing post", new Vector3(0.14f, -0.01f, 0f), new Vector3(0.003f, 0.04f, 0.003f), rail);
            station.platformCanopyPost = Kit("Platform canopy post", new Vector3(-0.15f, 0.085f, 0f), new Vector3(0.006f, 0.23f, 0.006f), roof);
            station.walkwayCanopyPost = Kit("Walkway canopy post", new Vector3(0.15f, 0.085f, 0f), new Vector3(0.006f, 0.23f, 0.006f), roof);
            station.platformStairs = Kit("Platform stairs", new Vector3(-0.18f, -0.09f, 0f), new Vector3(0.06f, 0.12f, 0.08f), deck);
            station.walkwayStairs = Kit("Walkway stairs", new Vector3(0.18f, -0.09f, 0f), new Vector3(0.06f, 0.12f, 0.08f), deck);
            stationRoot.gameObject.AddComponent<XRGrabInteractable>();
            // The level grab transformer gets its builder further down, once the builder exists.
            var stationGrab = stationRoot.gameObject.AddComponent<LevelGrabTransformer>();

            // The track: spline, frames, mesh, supports and the sleeves that make pieces pointable.
            var track = Child(root.transform, "Track", Vector3.zero).gameObject;
            track.AddComponent<SplineContainer>();
            connector = track.AddComponent<TrackSplineConnector>();
            track.AddComponent<TrackFrames>();
            trackMesh = track.AddComponent<TrackMeshBuilder>();
            // The renderer is fetched rather than added, so it must already be on the track object
            // by this point. Renderer materials map to submeshes by index, so the order of these
            // seven sets which part each colours.
            track.GetComponent<MeshRenderer>().sharedMaterials = new[]
            {
                Material("Track", new Color(0.2f, 0.4f, 0.9f)), Material("Chain", Color.white), Material("Brakes", Color.white),
                Material("Tires", Color.white), Material("Motors", Color.white), Material("Wood", new Color(0.6f, 0.4f, 0.2f)),
                Material("Strap", new Color(0.7f, 0.7f, 0.7f)),
            };
            supports = track.AddComponent<TrackSupports>();
            // The supports read the track mesh builder and write into their own MeshFilter on a
            // child object, which has three materials of its own.
            supports.trackMesh = trackMesh;
            var supportOutput = Child(track.transform, "Supports", Vector3.zero).gameObject;
            supports.output = supportOutput.AddComponent<MeshFilter>();
            supportOutput.AddComponent<MeshRenderer>().sharedMaterials = new[]
            {
                Material("Steel", new Color(0.2f, 0.4f, 0.9f)), Material("Concrete", new Color(0.6f, 0.6f, 0.6f)), Material("Wood", new Color(0.6f, 0.4f, 0.2f)),
            };
            selector = track.AddComponent<TrackSegmentSelector>();
            // The hover and selected materials are translucent, with alpha 0.3 and 0.4.
            selector.hoverMaterial = Material("Hover", new Color(1f, 1f, 1f, 0.3f));
            selector.selectedMaterial = Material("Selected", new Color(1f, 0.8f, 0.2f, 0.4f));

            // The train and its cars for each coaster type.
            var trainObject = Child(root.transform, "Train", Vector3.zero).gameObject;
            train = trainObject.AddComponent<TrackTrain>();
            // The train and station reference each other, and the train follows the track's
            // SplineContainer.
            train.track = track.GetComponent<SplineContainer>();
            train.station = station;
            station.train = train;
            // Four seat positions, two across the car and two along it, shared by both coaster
            // types.
            var seats = new[] { new Vector3(-0.02f, 0.095f, 0.03f), new Vector3(0.02f, 0.095f, 0.03f), new Vector3(-0.02f, 0.095f, -0.03f), new Vector3(0.02f, 0.095f, -0.03f) };
            // One CarModels entry per coaster type, each with its own lead car and car templates
            // under the inactive prefab root.
            train.models = new List<TrackTrain.CarModels>
            {
                Cars(prefabs, CoasterType.Steel, seats, Material("Steel car", new Color(0.9f, 0.1f, 0.1f))),
                Cars(prefabs, CoasterType.Wooden, seats, Material("Wooden car", new Color(0.8f, 0.7f, 0.2f))),
            };

            // The builder, its floating buttons and the anchor it places for each new segment.
            builder = Child(root.transform, "Builder", Vector3.zero).gameObject.AddComponent<TrackBuilder>();
            builder.connector = connector;
            builder.station = stationRoot;
            builder.stationEntry = entry;
            builder.stationExit = exit;
            builder.train = train;
            builder.coasterType = CoasterType.Steel;
            // The Add, Remove and Link buttons are each a cube at the root's origin.
            builder.addButton = Button(root.transform, "Add", buttonMaterial);
            builder.removeButton = Button(root.transform, "Remove", buttonMaterial);
            builder.linkButton = Button(root.transform, "Link", buttonMaterial);
            builder.anchorPrefab = Anchor(prefabs, Material("Anchor", new Color(0.3f, 0.9f, 1f, 0.4f)), accentMaterial);
            stationGrab.builder = builder;
            selector.builder = builder;

            // The run and ride buttons beside the station.
            runButton = RunButton(root.transform, "Run", new Vector3(0.3f, 0.3f, 0f), buttonMaterial);
            rideButton = RunButton(root.transform, "Ride", new Vector3(0.3f, 0.3f, -0.2f), buttonMaterial);
            var ride = rideButton.gameObject.AddComponent<FirstPersonRide>();
            ride.train = train;
            ride.origin = origin;
            rideButton.ride = ride;

            // The wrist panels, each pressed by the other hand's fingertip.
            palette = Panel<TrackTypePalette>(leftHand.transform, "Palette", rightPoke, panelMaterial, buttonMaterial, accentMaterial);
            settingsPanel = Panel<TrackSettingsPanel>(rightHand.transform, "Settings", leftPoke, panelMaterial, buttonMaterial, accentMaterial);
            // The settings panel also gets the left hand as its grab interactor; Host.Slide drives
            // that hand's select input while dragging.
            settingsPanel.grabInteractor = leftHand;

            // The coaster type panel floats 0.9 to the left, 1.3 up and 0.4 back.
            typePanel = Child(root.transform, "Coaster Types", new Vector3(-0.9f, 1.3f, -0.4f)).gameObject.AddComponent<CoasterTypePanel>();
            typePanel.builder = builder;
            typePanel.selector = selector;
            typePanel.tileMaterial = buttonMaterial;
            typePanel.activeTileMaterial = accentMaterial;

            // The debug board and what it reads and switches.
            var fps = Child(head, "FPS Counter", new Vector3(0f, -0.15f, 0.6f));
            fpsCounter = fps.gameObject.AddComponent<FpsCounter>();
            var sunObject = Child(root.transform, "Sun", new Vector3(0f, 5f, 0f));
            sunObject.rotation = Quaternion.Euler(50f, -30f, 0f);
            sun = sunObject.gameObject.AddComponent<Light>();
            sun.shadows = LightShadows.Soft;
            // The spawn point shares the rig's starting position, 1.2 back from the station.
            spawnPoint = Child(root.transform, "Spawn", new Vector3(0f, 0f, -1.2f));
            var shadowObject = Child(root.transform, "Ground Shadow", Vector3.zero);
            var shadowCamera = Child(shadowObject, "Shadow Camera", new Vector3(0f, 10f, 0f));
            shadowCamera.rotation = Quaternion.Euler(90f, 0f, 0f);
            // The shadow camera looks straight down from 10 up and is disabled, so it doesn't
            // render every frame on its own.
            var camera = shadowCamera.gameObject.AddComponent<Camera>();
            camera.enabled = false;
            // An 8 by 8 quad is turned flat beneath the shadow camera to act as the shadow
            // receiver.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Quad);
            ground.name = "Ground";
            ground.transform.SetParent(shadowObject, false);
            ground.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ground.transform.localScale = new Vector3(8f, 8f, 1f);
            groundShadow = shadowObject.gameObject.AddComponent<GroundShadowSnapshot>();
            groundShadow.shadowCamera = camera;
            groundShadow.shadowReceiver = ground.GetComponent<Renderer>();
            groundShadow.track = trackMesh;
            groundShadow.supports = supports;
            groundShadow.station = station;

            // The debug board floats on the right, mirroring the coaster type panel's position.
            var board = Child(root.transform, "Debug Panel", new Vector3(0.9f, 1.3f, -0.4f));
            debugPanel = board.gameObject.AddComponent<DebugPanel>();
            debugPanel.builder = builder;
            debugPanel.supports = supports;
            debugPanel.groundShadow = groundShadow;
            debugPanel.fpsCounter = fpsCounter;
            debugPanel.sun = sun;
            debugPanel.spawnPoint = spawnPoint;
            debugPanel.backgroundMaterial = panelMaterial;
            debugPanel.tileMaterial = buttonMaterial;
            debugPanel.activeTileMaterial = accentMaterial;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the given position local to the parent.
        /// </summary>
        static Transform Child(Transform parent, string name, Vector3 position)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            return child;
        }

        static Material Material(string name, Color color)
        {
            var material = new Material(s_Shader) { name = name };
            // _BaseColor is the Lit shader's base colour property; the alpha values below 1 are
            // passed along with it.
            material.SetColor("_BaseColor", color);
            return material;
        }

        /// <summary>
        /// Each hand stands 1.2 up and 0.3 forward inside the camera offset. Its fingertip is 0.08
        /// further forward and also serves as the poke's attach transform.
        /// </summary>
        static NearFarInteractor Hand(Transform parent, string name, float x, out XRPokeInteractor poke)
        {
            var hand = Child(parent, name, new Vector3(x, 1.2f, 0.3f));
            var tip = Child(hand, "Poke Point", new Vector3(0f, 0f, 0.08f));
            poke = tip.gameObject.AddComponent<XRPokeInteractor>();
            poke.attachTransform = tip;
            return hand.gameObject.AddComponent<NearFarInteractor>();
        }

        /// <summary>
        /// Builds any ControllerPanel type on a hand and wires it to the builder, the selector, the
        /// materials and the given poke's transform as the tip that presses it. It reads instance
        /// fields, so it runs only after builder and selector are set.
        /// </summary>
        T Panel<T>(Transform hand, string name, XRPokeInteractor pokedBy, Material panel, Material button, Material accent) where T : ControllerPanel
        {
            var go = Child(hand, name, Vector3.zero).gameObject;
            go.layer = 7;
            var component = go.AddComponent<T>();
            component.builder = builder;
            component.selector = selector;
            component.pokeTip = pokedBy.transform;
            component.panelMaterial = panel;
            component.buttonMaterial = button;
            component.accentMaterial = accent;
            return component;
        }

        // A blank placeholder piece of the station kit: one box, one material.
        static CoasterStation.KitPiece Kit(string name, Vector3 center, Vector3 size, Material material) =>
            new CoasterStation.KitPiece { mesh = Box(name, center, size), materials = new[] { material } };

        /// <summary>
        /// Each of the six face normals gives one quad. across is perpendicular to the normal,
        /// using forward instead of up for the top and bottom faces, where a cross with up would be
        /// zero. along is perpendicular to both, and each is scaled to half the size. For the right
        /// face of a unit box at the origin, the face centre is (0.5, 0, 0), across is (0, 0, 0.5)
        /// and along is (0, -0.5, 0).
        /// </summary>
        static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            var builder = new MeshBuilder();
            var half = size * 0.5f;
            foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var across = Vector3.Scale(Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up), half);
                var along = Vector3.Scale(Vector3.Cross(normal, across.normalized), half);
                var face = center + Vector3.Scale(normal, half);
                builder.AddFlatQuad(face - across - along, face + across - along, face + across + along, face - across + along, normal);
            }
            var mesh = new Mesh { name = name };
            builder.WriteTo(mesh);
            return mesh;
        }

        /// <summary>
        /// CreatePrimitive gives the cube its own collider and renderer; the cube is scaled to 6
        /// cm.
        /// </summary>
        static TrackEndButton Button(Transform parent, string name, Material material)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * 0.06f;
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go.AddComponent<TrackEndButton>();
        }

        /// <summary>
        /// This is an instance method because it reads the train field. The start and stop shapes
        /// are a sphere and a cube, and the label sits 6 cm above, reading RIDE only for the button
        /// named Ride.
        /// </summary>
        TestRunButton RunButton(Transform parent, string name, Vector3 position, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.06f;
            var button = go.AddComponent<TestRunButton>();
            button.train = train;
            button.startShape = Shape(go.transform, "Start", PrimitiveType.Sphere, material);
            button.stopShape = Shape(go.transform, "Stop", PrimitiveType.Cube, material);
            var label = Child(go.transform, "Label", new Vector3(0f, 0.06f, 0f)).gameObject.AddComponent<TextMeshPro>();
            label.fontSize = 0.2f;
            label.text = name == "Ride" ? "RIDE" : "START";
            button.label = label;
            return button;
        }

        static GameObject Shape(Transform parent, string name, PrimitiveType type, Material material)
        {
            var shape = GameObject.CreatePrimitive(type);
            shape.name = name;
            shape.transform.SetParent(parent, false);
            shape.transform.localScale = Vector3.one * 0.04f;
            shape.GetComponent<Renderer>().sharedMaterial = material;
            return shape;
        }

        /// <summary>
        /// The anchor template is an 8 cm sphere with a grab interactable, a highlight and a level
        /// grab transformer tied to the builder, plus an arrow 6 cm above. It lives under the
        /// inactive prefab root.
        /// </summary>
        GameObject Anchor(Transform prefabs, Material sphereMaterial, Material arrowMaterial)
        {
            var anchor = Child(prefabs, "Anchor", Vector3.zero).gameObject;
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = "Sphere";
            sphere.transform.SetParent(anchor.transform, false);
            sphere.transform.localScale = Vector3.one * 0.08f;
            sphere.GetComponent<Renderer>().sharedMaterial = sphereMaterial;
            anchor.AddComponent<XRGrabInteractable>();
            anchor.AddComponent<AnchorHighlight>();
            anchor.AddComponent<LevelGrabTransformer>().builder = builder;
            var arrow = Child(anchor.transform, "Arrow", new Vector3(0f, 0.06f, 0f)).gameObject;
            arrow.AddComponent<MeshFilter>().sharedMesh = ArrowMesh.Create();
            arrow.AddComponent<MeshRenderer>().sharedMaterial = arrowMaterial;
            return anchor;
        }

        /// <summary>
        /// Car names come from the enum value's name, e.g. "Steel lead car" and "Steel car".
        /// </summary>
        static TrackTrain.CarModels Cars(Transform prefabs, CoasterType type, Vector3[] seats, Material material) => new TrackTrain.CarModels
        {
            coasterType = type,
            leadCarPrefab = Car(prefabs, type + " lead car", material),
            carPrefab = Car(prefabs, type + " car", material),
            seats = seats,
        };

        /// <summary>
        /// Each car is an empty root with one box body raised 4 cm above the root's origin.
        /// </summary>
        static GameObject Car(Transform prefabs, string name, Material material)
        {
            var car = Child(prefabs, name, Vector3.zero).gameObject;
            var body = Shape(car.transform, "Body", PrimitiveType.Cube, material);
            body.transform.localScale = new Vector3(0.08f, 0.05f, 0.15f);
            body.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            return car;
        }
    }
}
