using UnityEngine;
using System.Collections;

public class DestroyinSeconds : MonoBehaviour
{
    public float Seconds = 2;
	// Start is called once before the first execution of Update after the MonoBehaviour is created
	void Start()
    {

    }

	// Update is called once per frame
 void Update()
 {
     StartCoroutine(WaitAndDestroy());
 }

 /// <summary>
 /// Destroys this object Seconds after the coroutine starts; with the default of 2, two seconds
 /// after the first Update.
 /// </summary>
 IEnumerator WaitAndDestroy()
 {
     yield return new WaitForSeconds(Seconds);

     Destroy(this.gameObject);
 }
 }
