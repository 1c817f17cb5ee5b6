using UnityEngine;

public class WeaponPickup : MonoBehaviour
{
    public int powerUp;
    public float RotationSpeed = 5;
    public int health=1;

    public GameObject Sparkles;
    public GameObject rayGun;
    public GameObject Gun1;
    public GameObject Gun2;
    public GameObject Gun3;
	// Start is called once before the first execution of Update after the MonoBehaviour is created
	void Start()
    {

    }

	// Update is called once per frame
 void Update()
 {
     transform.Rotate(Vector3.up * (RotationSpeed * Time.deltaTime));
     // Health is lowered elsewhere; at zero the pickup swaps the active gun and removes itself in
     // the same frame.
     if (health<=0)
     {
         // FindWithTag only finds active objects, so this is whichever gun tagged Gun is showing
         // now; it gets hidden.
         rayGun = GameObject.FindWithTag("Gun");
         Instantiate(Sparkles, transform.position, transform.rotation);
         if (rayGun != null) rayGun.gameObject.SetActive(false);

         // powerUp 0, 1 and 2 enable Gun1, Gun2 and Gun3; any other value leaves no gun active.
         if (powerUp == 0)
         {
         Gun1.gameObject.SetActive(true);
         }
         if (powerUp == 1)
         {
         Gun2.gameObject.SetActive(true);
         }
         if (powerUp == 2)
         {
         Gun3.gameObject.SetActive(true);
         }
                Destroy(gameObject);
            }
 }




 }
