using UnityEngine;

public class Rotate : MonoBehaviour
{

    public float speed = 5;

	// Start is called once before the first execution of Update after the MonoBehaviour is created
	void Start()
    {

    }

	// Update is called once per frame
	void Update()
	{
		// Spins about the local X axis at speed degrees per second, independent of frame rate.
		transform.Rotate(speed * Time.deltaTime, 0, 0);
	}
}
