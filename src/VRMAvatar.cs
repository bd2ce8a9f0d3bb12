using UnityEngine;
using UniGLTF;
using VRM;
using VRMShaders;

/// <summary>
/// Concrete avatar component; its per-frame methods are empty, so pose and expressions are applied
/// from elsewhere.
/// </summary>
public class VRMAvatar : PuppetModel
{
    // Start is called before the first frame update
    void Start()
    {        
    }

    // Update is called once per frame
    void Update()
    {        
    }
}
