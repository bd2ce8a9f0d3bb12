using UnityEngine;

/// <summary>
/// Empty base for avatar components; VRMAvatar derives from it, so members added here reach every
/// avatar.
/// </summary>
public class PuppetModel : MonoBehaviour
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
