// The start: plays the Unity player's part (builds the scene that the scripts' public fields point at,
// as Unity's scene file would, and runs frames) and the host app's (passes input lines to it).
using System;
using System.Globalization;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Holds the built scene's objects and components so the line handlers in Lines can reach them; an
/// instance is only useful after Build, since nothing else fills the fields.
/// </summary>
public class Stage
{
    public GameObject SceneObject;
    public Scene Scene;
    public NativeInterface Api;
    public EditorPlayer Editor;
    public CameraController CameraController;
    public GameObject CameraRoot, CameraRotation, CameraOffset, CameraDistance;
    public Camera MainCamera;
    public BackgroundImage Background;
    public GameObject BackgroundCanvas, ForegroundCanvas, OverlayCanvas;
    public GraphicRaycaster BackgroundRaycaster, ForegroundRaycaster;
    public GameObject LoadingIndicator, DeviceCamera;
    public GameObject RoomImagePrefab, RoomVideoPrefab, OverlayImagePrefab;
    public Text Text;

    /// <summary>Resets the engine, builds the scene and runs one frame, so every Start has run.</summary>
    public static Stage Build()
    {
        // Loads the scripts before the engine looks for their [RuntimeInitializeOnLoadMethod]s.
        typeof(Scene).Assembly.GetTypes();
        FrameLoop.Reset();
        GlobalSettings.density = 1f;
        var stage = new Stage();
        // Create leaves every root inactive, so no script wakes while its references are unset;
        // activating them afterwards, in the array's order, wakes each with its fields already
        // filled.
        var roots = stage.Create();
        foreach (var root in roots) root.SetActive(true);
        stage.Frames(1);
        return stage;
    }

    /// <summary>
    /// Every object gets a RectTransform, so the casts in ScreenCanvas and RoomItemTemplate hold. A
    /// root is deactivated before its components are added, so their Awake waits for activation; a
    /// child stays active itself but is inactive in the hierarchy under an inactive root.
    /// </summary>
    static GameObject Make(string name, GameObject parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent.transform, false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Sizes the rect to the screen and centres it: on a 1080 by 1920 screen, sizeDelta is (1080,
    /// 1920) and the centre sits at (540, 960), so the rect spans 0 to 1080 by 0 to 1920.
    /// </summary>
    static GameObject ScreenCanvas(string name, params Type[] components)
    {
        var canvas = Make(name, null, components);
        var rect = (RectTransform)canvas.transform;
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        rect.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        return canvas;
    }

    GameObject[] Create()
    {
        // The three scripts share one object, which is also Run's SendMessage target, so a line
        // with an unknown first word reaches whichever of them has a method of that name.
        SceneObject = Make("Scene", null, typeof(Scene), typeof(NativeInterface), typeof(EditorPlayer));
        Scene = SceneObject.GetComponent<Scene>();
        Api = SceneObject.GetComponent<NativeInterface>();
        Editor = SceneObject.GetComponent<EditorPlayer>();

        // Each level is a child of the one before, so the camera's pose combines rotation, offset
        // and distance below the root; CameraController gets each level separately.
        CameraRoot = Make("CameraRoot", null, typeof(CameraController));
        CameraController = CameraRoot.GetComponent<CameraController>();
        CameraRotation = Make("CameraRotation", CameraRoot);
        CameraOffset = Make("CameraOffset", CameraRotation);
        CameraDistance = Make("CameraDistance", CameraOffset);
        var cameraObject = Make("Main Camera", CameraDistance, typeof(Camera));
        cameraObject.tag = "MainCamera";
        MainCamera = cameraObject.GetComponent<Camera>();

        // BackgroundImage gets every level of this chain, and ScaleToFill shares the same Image
        // and Scaler, so both act on one picture.
        var backgroundPictureCanvas = ScreenCanvas("BackgroundPictureCanvas", typeof(Canvas));
        var background = Make("Background", backgroundPictureCanvas, typeof(BackgroundImage), typeof(ScaleToFill));
        var scaler = Make("Scaler", background);
        var positioner = Make("Positioner", scaler);
        var adjustor1 = Make("Adjustor1", positioner);
        var transformNode = Make("TransformNode", adjustor1);
        var adjustor2 = Make("Adjustor2", transformNode);
        var image = Make("Image", adjustor2, typeof(Image)).GetComponent<Image>();
        Background = background.GetComponent<BackgroundImage>();
        Background.scaler = scaler.transform;
        Background.positioner = positioner.transform;
        Background.adjustor1 = adjustor1.transform;
        Background.transformNode = transformNode.transform;
        Background.adjustor2 = adjustor2.transform;
        Background.image = image;
        var fill = background.GetComponent<ScaleToFill>();
        fill.image = image;
        fill.scaler = (RectTransform)scaler.transform;

        // Only the two item canvases get a GraphicRaycaster, and CameraController gets both; the
        // picture, overlay and UI canvases take no part in those raycasts.
        BackgroundCanvas = ScreenCanvas("BackgroundItems", typeof(Canvas), typeof(GraphicRaycaster));
        ForegroundCanvas = ScreenCanvas("ForegroundItems", typeof(Canvas), typeof(GraphicRaycaster));
        OverlayCanvas = ScreenCanvas("Overlays", typeof(Canvas));
        BackgroundRaycaster = BackgroundCanvas.GetComponent<GraphicRaycaster>();
        ForegroundRaycaster = ForegroundCanvas.GetComponent<GraphicRaycaster>();

        var uiCanvas = ScreenCanvas("UI", typeof(Canvas));
        LoadingIndicator = Make("LoadingIndicator", uiCanvas, typeof(Image), typeof(Rotate));
        LoadingIndicator.SetActive(false);
        Text = Make("Text", uiCanvas, typeof(Text)).GetComponent<Text>();
        // deviceCamera is left out of the roots Build activates, so it and the face manager that
        // Lines.Devices adds stay inactive until other code activates it.
        DeviceCamera = Make("deviceCamera", null);
        var eventSystem = Make("EventSystem", null, typeof(EventSystem));

        // Templates are inactive roots left out of Build's list. GetComponentInChildren needs
        // includeInactive true, since their children are inactive in the hierarchy and would
        // otherwise be skipped.
        RoomImagePrefab = RoomItemTemplate("RoomImage", typeof(RoomImage), "ImageNode", typeof(Image));
        RoomImagePrefab.GetComponent<RoomImage>().image = RoomImagePrefab.GetComponentInChildren<Image>(true);
        RoomVideoPrefab = RoomItemTemplate("RoomVideo", typeof(RoomVideo), "VideoNode",
            typeof(MediaPlayer), typeof(ResolveToRenderTexture), typeof(RawImage));
        RoomVideoPrefab.GetComponent<RoomVideo>().videoPlayer = RoomVideoPrefab.GetComponentInChildren<MediaPlayer>(true);
        OverlayImagePrefab = Make("OverlayImage", null, typeof(OverlayImage));
        OverlayImagePrefab.GetComponent<OverlayImage>().image = Make("Image", OverlayImagePrefab, typeof(Image)).GetComponent<Image>();

        CameraController.cameraRoot = CameraRoot;
        CameraController.cameraRotation = CameraRotation;
        CameraController.cameraOffset = CameraOffset;
        CameraController.cameraDistance = CameraDistance;
        CameraController.mainCamera = MainCamera;
        CameraController.scene = Scene;
        CameraController.foregroundRaycaster = ForegroundRaycaster;
        CameraController.backgroundRaycaster = BackgroundRaycaster;
        Background.cameraController = CameraController;

        Scene.text = Text;
        Scene.cameraRoot = CameraRoot;
        Scene.cameraRotation = CameraRotation;
        Scene.mainCamera = MainCamera;
        Scene.backgroundImage = Background;
        Scene.foregroundCanvas = ForegroundCanvas;
        Scene.backgroundCanvas = BackgroundCanvas;
        Scene.overlayCanvas = OverlayCanvas;
        Scene.deviceCamera = DeviceCamera;
        Scene.cameraController = CameraController;
        Scene.roomImagePrefab = RoomImagePrefab;
        Scene.roomVideoPrefab = RoomVideoPrefab;
        Scene.overlayImagePrefab = OverlayImagePrefab;
        Scene.loadingIndicator = LoadingIndicator;
        Lines.Devices(this);

        // Templates stay inactive; the rest wakes, the camera rig and the scene object last.
        return new[] { backgroundPictureCanvas, BackgroundCanvas, ForegroundCanvas, OverlayCanvas, uiCanvas,
            eventSystem, CameraRoot, SceneObject };
    }

    /// <summary>Root (item, CanvasGroup) → Adjustor1 → TransformNode → Adjustor2 → Frame → content node,
    /// with the close button and a loading indicator under Adjustor2.</summary>
    GameObject RoomItemTemplate(string name, Type itemType, string nodeName, params Type[] nodeComponents)
    {
        var root = Make(name, null, itemType);
        var adjustor1 = Make("Adjustor1", root);
        var transformNode = Make("TransformNode", adjustor1);
        var adjustor2 = Make("Adjustor2", transformNode);
        var frame = Make("Frame", adjustor2);
        Make(nodeName, frame, nodeComponents);
        var close = Make("CloseButton", adjustor2, typeof(Image), typeof(Button));
        ((RectTransform)close.transform).sizeDelta = new Vector2(80, 80);
        var loading = Make("LoadingIndicator", adjustor2, typeof(Rotate));
        loading.SetActive(false);
        // itemType must derive from RoomItem, as RoomImage and RoomVideo do, or this cast throws.
        var item = (RoomItem)root.GetComponent(itemType);
        // Create sets CameraController before it builds any template; if a template were built
        // earlier, it would hold null here.
        item.cameraController = CameraController;
        item.adjustor1 = adjustor1.transform;
        item.transformNode = transformNode.transform;
        item.adjustor2 = adjustor2.transform;
        item.closeButton = close.transform;
        item.loadingIndicator = loading;
        close.GetComponent<Button>().onClick.AddListener(item.OnTapClose);
        return root;
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) FrameLoop.RunFrame();
    }

    /// <summary>Runs one input line, then one frame (a `wait` line runs its own frames instead).</summary>
    public void Run(string line)
    {
        // Checked first: while a file panel waits, every line, even one starting with wait or
        // touch, is taken as its answer, and one frame follows.
        if (Lines.Panel(line))
        {
            Frames(1);
            return;
        }
        // Dropping empty entries lets words be separated by any number of spaces.
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            Frames(1);
            return;
        }
        switch (words[0])
        {
            case "wait":
                // Seconds become whole frames, rounded and at least one: with a frame time of 0.02
                // s, wait 0.5 runs 25 frames and wait 0.001 still runs 1. No extra frame follows.
                Frames(Math.Max(1, (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameLoop.FrameSeconds)));
                return;
            // Each device handler checks its own words and only logs a usage line on bad input;
            // the frame below runs either way.
            case "touch": Lines.Touch(this, words); break;
            case "release": Lines.Release(this, words); break;
            case "click": Lines.Click(this, words); break;
            case "face": Lines.Face(this, words); break;
            default:
                // Any other line becomes a message: the first word names the method, and the rest
                // of the trimmed line, inner spacing kept, is its one string argument, or null
                // when there is none.
                var split = line.Trim().Split(' ', 2);
                SceneObject.SendMessage(split[0], split.Length > 1 ? split[1] : null);
                break;
        }
        // One frame runs after each handled line, so queued input is processed before the next
        // line is read.
        Frames(1);
    }
}
