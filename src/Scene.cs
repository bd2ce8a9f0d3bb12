/*
 * Drives an avatar scene. It loads one VRM model at a time, plays a glTF motion clip on it, and
 * maps AR face-tracking coefficients onto its blend shapes and neck. It also steers the camera and
 * edit modes, and keeps image, video and overlay items keyed by id. Model and motion loads report
 * back through NativeAPI with the path and an error string, which is empty on success. The fields
 * instance, modelPath and motionPath tie these steps together. A motion or camera focus asked for
 * before a model exists is remembered and applied once LoadVRM finishes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARKit;
using VRM;
using VRMShaders;
using UniGLTF;

public class Scene : MonoBehaviour {
    public Text text;
    public RuntimeGltfInstance instance;
    public GameObject cameraRoot;
    public GameObject cameraRotation;
    public Camera mainCamera;
    public BackgroundImage backgroundImage;
    public GameObject foregroundCanvas;
    public GameObject backgroundCanvas;
    public GameObject overlayCanvas;
    public GameObject deviceCamera;
    public CameraController cameraController;
    public GameObject roomImagePrefab;
    public GameObject roomVideoPrefab;
    public GameObject overlayImagePrefab;
    public GameObject loadingIndicator;

    /// <summary>
    /// World-space height of the head bone, or 1.4 when the model has none; places cameraRoot for
    /// face focus.
    /// </summary>
    private float headY;
    private Transform head;
    private Transform neck;
    private Transform leftEye;
    private Transform rightEye;
    /// <summary>
    /// Starts as Camera, which matches Start enabling the camera controller.
    /// </summary>
    private EditMode mode = EditMode.Camera;
    /// <summary>
    /// Applied by ResetCamera, so it overwrites any value set earlier through SetFieldOfView.
    /// </summary>
    private float defaultFieldOfView = 12f;
    /// <summary>
    /// Kept together with followsFace even while no model is loaded, so LoadVRM can reapply the
    /// last requested focus.
    /// </summary>
    private FocusMode focusMode = FocusMode.Fullbody;
    private bool followsFace = false;
    private VRMBlendShapeProxy blendShapeProxy;
    /// <summary>
    /// ARKit location to weight entries. LoadVRM swaps it between the perfect-sync table and the
    /// plain table.
    /// </summary>
    private Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]> blendShapeWeights;
    /// <summary>
    /// Supplies the name sent to NativeAPI in SetMode. A mode without an entry here would make that
    /// lookup throw.
    /// </summary>
    private static Dictionary<EditMode, string> modeName = new Dictionary<EditMode, string>() {
        {EditMode.Disabled, "Disabled"},
        {EditMode.Camera, "Camera"},
        {EditMode.RoomItem, "RoomItem"},
        {EditMode.Background, "Background"},
    };
    /// <summary>
    /// Images and videos share this one dictionary, so an id is unique across both kinds.
    /// </summary>
    private Dictionary<string, GameObject> roomItems = new Dictionary<string, GameObject>();
    private Dictionary<string, GameObject> overlayItems = new Dictionary<string, GameObject>();
    /// <summary>
    /// Path of the model loaded or still loading. Clearing or changing it while a load awaits makes
    /// that load cancel itself.
    /// </summary>
    private string modelPath;
    /// <summary>
    /// Last requested motion. It can be set while no model exists, and LoadVRM then plays it.
    /// </summary>
    private string motionPath;

    void appendToText(string line) {
        text.text += line + "\n";
    }

    /// <summary>
    /// The face focus is stored before any model exists, then the bundled sample model is loaded
    /// and picks that focus up when it finishes.
    /// </summary>
    void Start() {
        Application.targetFrameRate = 60;
        cameraController.enabled = true;
        blendShapeWeights = VRMARKitShapeWeight.vrmARKitShapeMappings;
        SetCameraFocus(FocusMode.Face, false);
        string vrmPath = Application.dataPath + "/Models/AvatarSample_A.vrm";
        LoadVRM(vrmPath);
    }

    void Update() {
        NativeAPI.viewWillUpdate();
    }

    public EditMode GetMode() {
        return mode;
    }

    /// <summary>
    /// Each control is enabled only for its own mode and disabled otherwise, so Disabled turns all
    /// three off. The controller is told after its enabled flag has changed.
    /// </summary>
    public void SetMode(EditMode mode) {
        this.mode = mode;
        if (mode == EditMode.Camera) {
            EnableCameraControl();
        } else {
            DisableCameraControl();
        }
        if (mode == EditMode.RoomItem) {
            EnableRoomItemControl();
        } else {
            DisableRoomItemControl();
        }
        if (mode == EditMode.Background) {
            EnableBackgroundControl();
        } else {
            DisableBackgroundControl();
        }
        cameraController.OnUpdateMode();
        NativeAPI.unityDidChangeMode(modeName[mode]);
    }

    /// <summary>
    /// Only a .vrm extension, in any letter case, is handled. Any other path is ignored and no load
    /// callback is sent.
    /// </summary>
    public void SetModel(string path) {
        var ext = Path.GetExtension(path).ToLower();
        switch (ext) {
        case ".vrm":
            LoadVRM(path);
            break;
        default:
            break;
        }
    }

    /// <summary>
    /// Clearing modelPath also makes any load still awaiting see a mismatch and discard its result.
    /// </summary>
    public void RemoveModel() {
        if (instance != null) {
            Destroy(instance.gameObject);
        }
        instance = null;
        modelPath = "";
    }

    /// <summary>
    /// Motion is removed while the model is still present so its pose can be reset. The model
    /// itself stays loaded.
    /// </summary>
    public void Reset() {
        RemoveMotion();
        CleanRoomItems();
        ResetCamera();
    }

    public void SetMotion(string path) {
        LoadMotion(path);
    }

    /// <summary>
    /// Stops the Animation component on the model root but leaves its clip attached, unlike
    /// RemoveMotion.
    /// </summary>
    public void StopMotion() {
        if (instance == null) {
            return;
        }
        var animator = instance.Root.GetComponent<Animation>();
        if (animator == null) {
            return;
        }
        animator.Stop();
    }

    /// <summary>
    /// Parses the file as UTF-8 JSON into FacialMotion and hands it to the VRMFaceAnimator on the
    /// model, adding one if needed. A missing file throws from the FileStream constructor.
    /// </summary>
    public void SetFacialMotion(string path) {
        if (instance == null) {
            return;
        }
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string data = reader.ReadToEnd();
                FacialMotion motion = JsonUtility.FromJson<FacialMotion>(data);
                var faceAnimator = instance.gameObject.GetComponent<VRMFaceAnimator>();
                if (faceAnimator == null) {
                    faceAnimator = instance.gameObject.AddComponent<VRMFaceAnimator>();
                }
                faceAnimator.SetMotion(motion);
            }
        }
    }

    public void SetBackgroundImage(string path) {
        LoadBackground(path);
    }

    public void SetBackgroundColor(float r, float g, float b, float a) {
        // Hiding the background image lets the camera's clear colour show through.
        backgroundImage.gameObject.SetActive(false);
        mainCamera.backgroundColor = new Color(r, g, b, a);
    }

    public void SetBackgroundPosition(Vector2 pos) {
        backgroundImage.SetPosition(pos);
    }

    public void SetBackgroundScale(float scale) {
        backgroundImage.SetScale(scale);
    }

    public void StartFaceTracking() {
        // The object is activated before subscribing to face updates. StopFaceTracking undoes
        // these steps in reverse order.
        deviceCamera.SetActive(true);
        deviceCamera.GetComponent<ARFaceManager>().facesChanged += OnFacesChanged;
    }

    public void StopFaceTracking() {
        deviceCamera.GetComponent<ARFaceManager>().facesChanged -= OnFacesChanged;
        deviceCamera.SetActive(false);
    }

    /// <summary>
    /// Each coefficient with a mapping gives its keys (coefficient - minValue) / (maxValue - minValue),
    /// clamped to 0..1; where several locations drive one key, the larger value stands.
    /// </summary>
    void OnFacesChanged(ARFacesChangedEventArgs args) {
        if (instance == null) {
            return;
        }
        var subsystem = deviceCamera.GetComponent<ARFaceManager>().subsystem;
        foreach (ARFace face in args.updated) {
            var values = new Dictionary<BlendShapeKey, float>();
            foreach (var coefficient in subsystem.GetBlendShapeCoefficients(face)) {
                if (!blendShapeWeights.ContainsKey(coefficient.blendShapeLocation)) {
                    continue;
                }
                foreach (var weight in blendShapeWeights[coefficient.blendShapeLocation]) {
                    // Example: a coefficient of 0.6 with minValue 0.2 and maxValue 0.7 gives 0.4 /
                    // 0.5 = 0.8. A second location giving 0.5 for the same key leaves 0.8 in
                    // place.
                    var value = Mathf.Clamp01((coefficient.coefficient - weight.minValue) / (weight.maxValue - weight.minValue));
                    if (!values.ContainsKey(weight.key) || values[weight.key] < value) {
                        values[weight.key] = value;
                    }
                }
            }
            // blendShapeProxy comes from the last model LoadVRM set up.
            blendShapeProxy.SetValues(values);
            if (neck != null) {
                // The neck copies the tracked face's local rotation directly, with no smoothing.
                neck.localRotation = face.transform.localRotation;
            }
        }
    }

    public void EnableCameraControl() {
        cameraController.enabled = true;
    }

    public void DisableCameraControl() {
        cameraController.enabled = false;
    }

    public void EnableRotateCameraVertically() {
        cameraController.allowsRotateVertically = true;
    }

    public void DisableRotateCameraVertically() {
        // The vertical angle is reset before the flag is cleared, so the camera does not stay
        // tilted.
        cameraController.ResetVerticalAngle();
        cameraController.allowsRotateVertically = false;
    }

    public void SetFieldOfView(float fov) {
        cameraController.mainCamera.fieldOfView = fov;
    }

    /// <summary>
    /// The focus is stored first, so a call with no model still takes effect when LoadVRM later
    /// calls this again.
    /// </summary>
    public void SetCameraFocus(FocusMode focusMode, bool followsFace) {
        this.focusMode = focusMode;
        this.followsFace = followsFace;
        if (instance == null) {
            return;
        }
        // The camera can only follow the face when the model has a neck bone; otherwise targetNode
        // is cleared.
        if (followsFace && neck != null) {
            cameraController.targetNode = neck.gameObject;
        } else {
            cameraController.targetNode = null;
        }
        if (focusMode == FocusMode.Face) {
            // Face focus lifts cameraRoot to headY. Fullbody leaves cameraRoot where ResetCamera
            // put it.
            cameraRoot.transform.localPosition = new Vector3(0, headY, 0);
            cameraController.SetFocus(instance.gameObject, 0.0f, 2.0f, Vector3.zero, Vector3.zero, 0, followsFace);
        } else if (focusMode == FocusMode.Fullbody) {
            cameraController.SetFocus(instance.gameObject, 0, 0, null, Vector3.zero, 0, followsFace);
        }
    }

    /// <summary>
    /// Recomputes headY from the head bone's current world position, then restores the default
    /// field of view and the controller's own state.
    /// </summary>
    public void ResetCamera() {
        if (instance == null) {
            return;
        }
        // Assumes the model has an Animator. LoadVRM rejects models without one before assigning
        // instance.
        var animator = instance.GetComponent<Animator>();
        head = animator.GetBoneTransform(HumanBodyBones.Head);
        if (head != null) {
            headY = head.position.y;
        } else  {
            headY = 1.4f;
        }
        cameraRoot.transform.localPosition = new Vector3(0, headY, 0);
        cameraController.mainCamera.fieldOfView = defaultFieldOfView;
        cameraController.Reset();
    }

    /// <summary>
    /// Has no body. SetMode still calls it, and DisableBackgroundControl, on every mode change.
    /// </summary>
    public void EnableBackgroundControl() {
    }

    public void DisableBackgroundControl() {
    }

    /// <summary>
    /// Empties both registries and destroys every child of the three canvases, including children
    /// that were never registered here.
    /// </summary>
    public void CleanRoomItems() {
        roomItems.Clear();
        overlayItems.Clear();
        foreach (Transform child in foregroundCanvas.transform) {
            Destroy(child.gameObject);
        }
        foreach (Transform child in backgroundCanvas.transform) {
            Destroy(child.gameObject);
        }
        foreach (Transform child in overlayCanvas.transform) {
            Destroy(child.gameObject);
        }
    }

    public void EnableRoomItemControl() {
        SetRoomItemDraggable(true);
    }

    public void DisableRoomItemControl() {
        SetRoomItemDraggable(false);
    }

    /// <summary>
    /// Entries whose object has no RoomItem component are skipped.
    /// </summary>
    public void SetRoomItemDraggable(bool isDraggable) {
        foreach (KeyValuePair<string, GameObject> entry in roomItems) {
            var item = entry.Value.GetComponent<RoomItem>();
            if (item == null) {
                continue;
            }
            item.SetDraggable(isDraggable);
        }
    }

    /// <summary>
    /// A known id reuses its object and may move it to the other canvas. Passing false keeps the
    /// item's local layout rather than its world position. It is draggable only in RoomItem mode.
    /// </summary>
    public void AddRoomImage(string itemId, string imageUrl, bool foreground, bool hasCloseButton) {
        GameObject itemObject = null;
        if (roomItems.ContainsKey(itemId)) {
            itemObject = roomItems[itemId];
        } else {
            itemObject = Instantiate(roomImagePrefab);
            roomItems[itemId] = itemObject;
        }
        var image = itemObject.GetComponent<RoomImage>();
        image.SetId(itemId);
        image.hasCloseButton = hasCloseButton;
        if (foreground) {
            itemObject.transform.SetParent(foregroundCanvas.transform, false);
        } else {
            itemObject.transform.SetParent(backgroundCanvas.transform, false);
        }
        image.SetImage(imageUrl);
        itemObject.SetActive(true);
        image.SetDraggable(mode == EditMode.RoomItem);
    }

    /// <summary>
    /// Follows the same reuse-or-instantiate path as AddRoomImage, but with the video prefab and
    /// component.
    /// </summary>
    public void AddRoomVideo(string itemId, string videoUrl, bool foreground, bool hasCloseButton) {
        GameObject itemObject = null;
        if (roomItems.ContainsKey(itemId)) {
            itemObject = roomItems[itemId];
        } else {
            itemObject = Instantiate(roomVideoPrefab);
            roomItems[itemId] = itemObject;
        }
        var video = itemObject.GetComponent<RoomVideo>();
        video.SetId(itemId);
        video.hasCloseButton = hasCloseButton;
        if (foreground) {
            itemObject.transform.SetParent(foregroundCanvas.transform, false);
        } else {
            itemObject.transform.SetParent(backgroundCanvas.transform, false);
        }
        itemObject.SetActive(true);
        video.SetDraggable(mode == EditMode.RoomItem);
        video.SetVideo(videoUrl);
    }

    /// <summary>
    /// The video helpers below share one guard: an unknown id, or an item without a RoomVideo
    /// component, makes the call do nothing.
    /// </summary>
    public void SetRoomVideoURL(string itemId, string videoUrl) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.SetVideo(videoUrl);
    }

    /// <summary>
    /// Returns -1 for an unknown id or a non-video item; otherwise returns the video's own
    /// rotation.
    /// </summary>
    public int GetRoomVideoRotate(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return -1;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return -1;
        }
        return roomItem.GetRotate();
    }

    public void SetRoomVideoRotate(string itemId, int angle) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.SetRotate(angle);
    }

    public void PlayRoomVideo(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.Play();
    }

    public void PauseRoomVideo(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.Pause();
    }

    public void SeekRoomVideo(string itemId, double time) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.Seek(time);
    }

    public void SetRoomVideoVolume(string itemId, float volume) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        RoomVideo roomItem = roomItems[itemId].GetComponent<RoomVideo>();
        if (roomItem == null) {
            return;
        }
        roomItem.SetVolume(volume);
    }

    /// <summary>
    /// NativeAPI is told only when the id existed and its object was destroyed.
    /// </summary>
    public void RemoveRoomItem(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = roomItems[itemId];
        roomItems.Remove(itemId);
        Destroy(item);
        NativeAPI.unityDidRemoveRoomItem(itemId);
    }

    /// <summary>
    /// Reparents without keeping the world position, as AddRoomImage and AddRoomVideo do.
    /// </summary>
    public void MoveRoomItemToForeground(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = roomItems[itemId];
        item.transform.SetParent(foregroundCanvas.transform, false);
    }

    public void MoveRoomItemToBackground(string itemId) {
        if (!roomItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = roomItems[itemId];
        item.transform.SetParent(backgroundCanvas.transform, false);
    }

    /// <summary>
    /// Same reuse pattern as room items, but kept in a separate registry and always placed on the
    /// overlay canvas. Items here are never draggable.
    /// </summary>
    public void AddOverlay(string itemId, string imageUrl) {
        GameObject itemObject = null;
        if (overlayItems.ContainsKey(itemId)) {
            itemObject = overlayItems[itemId];
        } else {
            itemObject = Instantiate(overlayImagePrefab);
            overlayItems[itemId] = itemObject;
        }
        var image = itemObject.GetComponent<OverlayImage>();
        image.SetId(itemId);
        itemObject.transform.SetParent(overlayCanvas.transform, false);
        image.SetImage(imageUrl);
        itemObject.SetActive(true);
    }

    public void UpdateOverlay(string itemId) {
        if (!overlayItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = overlayItems[itemId];
        var image = item.GetComponent<OverlayImage>();
        image.UpdateImage();
    }

    public void RemoveOverlay(string itemId) {
        if (!overlayItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = overlayItems[itemId];
        overlayItems.Remove(itemId);
        Destroy(item);
    }

    public void FadeOverlay(string itemId) {
        if (!overlayItems.ContainsKey(itemId)) {
            return;
        }
        GameObject item = overlayItems[itemId];
        var image = item.GetComponent<OverlayImage>();
        // The overlay is removed only when the fade reports it finished. RemoveOverlay checks the
        // id again, so an overlay already removed is ignored.
        image.Fade(delegate (bool finished) {
            if (finished) {
                RemoveOverlay(itemId);
            }
        });
    }

    /// <summary>
    /// Does nothing when there is no model or when the model lacks a VRMAdjustor.
    /// </summary>
    public void SetDefaultPose() {
        if (instance == null) {
            return;
        }
        var adjustor = instance.gameObject.GetComponent<VRMAdjustor>();
        if (adjustor != null) {
            adjustor.SetDefaultPose();
        }
    }

    private void ShowLoadingIndicator() {
        if (loadingIndicator == null) {
            return;
        }
        loadingIndicator.SetActive(true);
        if (loadingIndicator.transform == null) {
            return;
        }
        // The indicator is scaled by the screen density on x and y, with z kept at 1. SetDensity
        // repeats this while the indicator is showing.
        float density = GlobalSettings.density;
        loadingIndicator.transform.localScale = new Vector3(density, density, 1);
    }

    private void HideLoadingIndicator() {
        if (loadingIndicator == null) {
            return;
        }
        loadingIndicator.SetActive(false);
    }

    public async void LoadVRM(string path) {
        // A request for the current path answers at once with an empty error and does not reload.
        // This also happens while that same path is still loading.
        if (modelPath == path) {
            NativeAPI.unityDidLoadModel(path, "");
            return;
        }
        // The old model is destroyed before the new one loads, so nothing is shown while loading.
        RemoveModel();
        modelPath = path;
        ShowLoadingIndicator();
        RuntimeGltfInstance newInstance;
        try {
            newInstance = await VrmUtility.LoadAsync(path, new RuntimeOnlyAwaitCaller(0.001f));
        } catch (System.Exception ex) {
            // A failed load forgets its path, so asking again loads again; a newer load's path stays.
            if (modelPath == path) modelPath = "";
            NativeAPI.unityDidLoadModel(path, "Failed to load model: " + ex.Message);
            HideLoadingIndicator();
            return;
        }
        // A null result is handled like a thrown failure: the path is forgotten only if it is
        // still current.
        if (newInstance == null) {
            if (modelPath == path) modelPath = "";
            NativeAPI.unityDidLoadModel(path, "Failed to load model");
            HideLoadingIndicator();
            return;
        }
        // Another load or a removal started while this one was awaiting, so the finished instance
        // is destroyed rather than shown. The indicator is hidden unless a newer load still shows it.
        if (modelPath != path) {
            Destroy(newInstance.gameObject);
            NativeAPI.unityDidLoadModel(path, "Canceled");
            if (String.IsNullOrEmpty(modelPath)) HideLoadingIndicator();
            return;
        }
        // Without an Animator the humanoid bone lookups below cannot run. Since this load is still
        // current here, modelPath is cleared unconditionally.
        Animator animator = newInstance.GetComponent<Animator>();
        if (animator == null) {
            modelPath = "";
            NativeAPI.unityDidLoadModel(path, "Failed to load model: Cannot find Animator");
            HideLoadingIndicator();
            return;
        }
        VRMAdjustor adjustor = newInstance.gameObject.AddComponent<VRMAdjustor>();
        // A half turn around the vertical axis, folded into each bone's world orientation
        // difference.
        var yRot = Quaternion.AngleAxis(180f, new Vector3(0f, 1f, 0f));

        // For each mapped humanoid bone the model has, the adjustor records four things: the
        // inverse reference local orientation, the model's own local rotation, the world-space
        // difference between the turned bone and the reference, and the map from the model's bone
        // name to the shared key.
        foreach (KeyValuePair<String, HumanBodyBones> entry in MotionImporter.humanoidBoneMap) {
            var bone = animator.GetBoneTransform(entry.Value);
            if (bone == null) {
                continue;
            }
            string boneName = entry.Key;
            var rot = MotionImporter.usdzBoneOrientation[boneName];
            var worldRot = MotionImporter.usdzBoneWorldOrientation[boneName];
            adjustor.usdzInitialOrientation[boneName] = Quaternion.Inverse(rot);
            adjustor.initialOrientation[boneName] = bone.localRotation;
            adjustor.orientationDiff[boneName] = yRot * bone.rotation * Quaternion.Inverse(worldRot);
            adjustor.boneNameMap[bone.name] = boneName;
        }
        var rootBone = animator.GetBoneTransform(HumanBodyBones.Hips);
        // Assumes a Hips bone; its local position becomes the root reference for motions.
        adjustor.initialRootPosition = rootBone.localPosition;

        head = animator.GetBoneTransform(HumanBodyBones.Head);
        neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
        rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
        // Uses the head bone directly, so this line expects the model to have one.
        cameraRoot.transform.localPosition = new Vector3(0, head.position.y, 0);
        blendShapeProxy = newInstance.GetComponent<VRMBlendShapeProxy>();
        // A model with any clip matching an ARKit location name uses the perfect-sync table; other
        // models use the plain mapping.
        if (CheckPerfectSync()) {
            blendShapeWeights = VRMARKitShapeWeight.vrmPerfectSyncARKitShapeMappings;
        } else {
            blendShapeWeights = VRMARKitShapeWeight.vrmARKitShapeMappings;
        }
        // instance is assigned only after setup, so other calls never see a half-prepared model.
        instance = newInstance;
        ResetCamera();
        if (!String.IsNullOrEmpty(motionPath)) {
            // motionPath is cleared before replaying, because LoadMotion treats a path equal to
            // motionPath as already loaded and would skip it.
            var pendingMotionPath = motionPath;
            motionPath = "";
            LoadMotion(pendingMotionPath);
        } else {
            RemoveMotion();
        }
        HideLoadingIndicator();
        // Reapplies the stored focus now that head height and neck are known.
        SetCameraFocus(focusMode, followsFace);
        instance.ShowMeshes();
        NativeAPI.unityDidLoadModel(path, "");
    }

    /// <summary>
    /// Removes a leading "BlendShape." from each clip name, so "BlendShape.X" is compared as "X".
    /// Returns true at the first name found among the location names.
    /// </summary>
    bool CheckPerfectSync() {
        var prefix = "BlendShape.";
        List<BlendShapeClip> clips = blendShapeProxy.BlendShapeAvatar.Clips;
        foreach (BlendShapeClip clip in clips) {
            var name = clip.name;
            if (name.StartsWith(prefix)) {
                name = name.Remove(0, prefix.Length);
            }
            if (VRMARKitShapeWeight.locationNameMap.ContainsValue(name)) {
                return true;
            }
        }
        return false;
    }

    private void LoadMotion(string path) {
        if (motionPath == path) {
            NativeAPI.unityDidLoadMotion(path, "");
            return;
        }
        // The path is recorded even when no model exists, so LoadVRM can play it once a model
        // arrives.
        motionPath = path;
        if (instance == null) {
            NativeAPI.unityDidLoadMotion(path, "Model is not loaded");
            return;
        }
        AnimationClip clip;
        try {
            GltfData data = new AutoGltfFileParser(path).Parse();
            if (motionPath != path) {
                NativeAPI.unityDidLoadMotion(path, "Canceled");
                return;
            }
            // Only the file's first animation is used. A file with no animations throws and goes
            // to the catch below.
            var animation = data.GLTF.animations[0];
            clip = MotionImporter.ConvertAnimationClip(data, animation, AxisesExtensions.Create(Axes.Z), instance);
        } catch (Exception ex) {
            // A motion that fails to load is forgotten, so asking again loads it again.
            motionPath = "";
            NativeAPI.unityDidLoadMotion(path, "Failed to load motion: " + ex.Message);
            return;
        }
        // Load motion
        var anim = instance.Root.GetComponent<Animation>();
        if (anim == null) {
            anim = instance.Root.AddComponent<Animation>();
        }
        // The clip is registered under its own name, made the default and started. Any earlier
        // clip stays on the component.
        anim.AddClip(clip, clip.name);
        anim.clip = clip;
        anim.Play();
        NativeAPI.unityDidLoadMotion(path, "");
    }

    /// <summary>
    /// Works without a model: it always forgets motionPath and resets the pose when an adjustor
    /// exists.
    /// </summary>
    public void RemoveMotion() {
        var anim = instance != null ? instance.Root.GetComponent<Animation>() : null;
        if (anim != null) {
            anim.RemoveClip(anim.clip);
        }
        motionPath = "";
        SetDefaultPose();
    }

    public void LoadBackground(string path) {
        backgroundImage.SetImage(path);
        backgroundImage.gameObject.SetActive(true);
    }

    public void SetDensity(string density) {
        // Parsing with the invariant culture reads "2.5" the same under any device locale. A
        // malformed string throws before any state changes.
        var value = float.Parse(density, CultureInfo.InvariantCulture);
        GlobalSettings.density = value;
        if (loadingIndicator != null) {
            // Only a visible indicator is rescaled at once; a hidden one picks up the value the
            // next time it is shown.
            if (loadingIndicator.activeSelf && loadingIndicator.transform != null) {
                loadingIndicator.transform.localScale = new Vector3(value, value, 1);
            }
        }
    }

    public void SetQuality(string quality) {
        string[] names = QualitySettings.names;
        // Matches quality level names exactly and case-sensitively. An unknown name leaves the
        // level unchanged.
        for(int i = 0; i < names.Length; i++) {
            if (names[i] == quality) {
                QualitySettings.SetQualityLevel(i);
                break;
            }
        }
    }

    public void SetFrameRate(int frameRate) {
        // Zero or negative rates are ignored, so the rate set earlier in Start or by a prior call
        // stays in force.
        if (frameRate > 0) {
            Application.targetFrameRate = frameRate;
        }
    }
}
