using UnityEngine;

#if UNITY_EDITOR
using System.Windows.Forms;
using Ookii.Dialogs;
#endif

public class EditorPlayer : MonoBehaviour
{
    NativeInterface api;
    Scene scene;

    void Start()
    {
        api = GetComponent<NativeInterface>();
        scene = GetComponent<Scene>();
    }

    // Update is called once per frame
    void Update()
    {
    }

    private void OnGUI() {
        GUIStyle s = new GUIStyle("button");
        s.fontSize = 30;

        int x = 30;
        int y = -20;
        int h = 50;
        int w = 400;

        if(GUI.Button(new Rect(x, y += h, w, h), "Set Model", s)) {
           openModelFile();
        }
        if(GUI.Button(new Rect(x, y += h, w, h), "Set Facial Motion", s)) {
            openFacialMotionFile();
        }
    }

    public void openFile(string title, string directory, string extension, System.Action<string> callback)
    {
        SFB.StandaloneFileBrowser.OpenFilePanelAsync(title, directory, extension, false,	(string[] paths) => { 
			if (paths.Length < 1)
				return;
            callback(paths[0]);
   		});
    }

    public void openModelFile()
    {
        openFile("Select model", "", "vrm", (string path) => {
            if (string.IsNullOrEmpty(path))
				return;
            else
                api.API_LoadVRM(path);   
        });
    }

    public void openMotionFile()
    {
        openFile("Select motion", "", "glb", (string path) => {
            if (string.IsNullOrEmpty(path))
				return;
            else
                api.API_SetMotion(path);   
        });
    }

    public void openFacialMotionFile()
    {
        openFile("Select facial motion", "", "json", (string path) => {
            if (string.IsNullOrEmpty(path))
				return;
            else
                scene.SetFacialMotion(path);   
        });
    }

    public void openBackgroundFile()
    {
        openFile("Select background", "", "jpg,png", (string path) => {
            if (string.IsNullOrEmpty(path))
				return;
            else
                api.API_SetBackgroundImage(path);   
        });
    }

    public void switchCameraControl()
    {
        if(scene.GetMode() == EditMode.Camera)
        {
            scene.SetMode(EditMode.Background);
        }
        else
        {
            scene.SetMode(EditMode.Camera);
        }
    }
}
