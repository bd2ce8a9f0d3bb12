/*
 * Spins its object clockwise about z, scaled by frame time.
 */
using UnityEngine;

/*
 * 回転
 */

public class Rotate : MonoBehaviour
{
    public float degreesPerSecond = 360.0f;

	void Update()
	{
		this.transform.Rotate(0, 0, -degreesPerSecond * Time.deltaTime);
	}
}
