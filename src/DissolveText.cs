/*
 * Each frame advances two timers, feeds them to the "_time" shader property of three renderers and
 * grows the Fireball by a steadily larger step. It also requests this object's destruction with a
 * 2.5 second delay.
 */
using UnityEngine;

public class DissolveText : MonoBehaviour
{
	public GameObject Fireball;
	public Renderer rend;
	public Renderer rend2;
	public Renderer rend3;
	private float dt;
	private float dt2 = 0.5f;
	public float speed;
	public float rate = 0.5f;

	void Start()
	{
		rend = GetComponent<Renderer> ();
	}
	void Update()
	{
		dt += Time.deltaTime;
		// dt2 falls from 0.5 and holds at -0.2 after 0.7 seconds; the clamp removes any overshoot
		// from the last step.
		if (dt2 > -0.2f) {
			dt2 -= Time.deltaTime;
			}
		if (dt2 < -0.2f) {
			dt2 = -0.2f;
			}
			speed = dt * rate;
		rend.material.SetFloat ("_time", dt);
		rend2.material.SetFloat ("_time", dt2);
		rend3.material.SetFloat ("_time", dt2);
		Fireball.gameObject.transform.localScale += new Vector3 (speed, speed, speed);
		Destroy (gameObject, 2.5f);
	}
}
