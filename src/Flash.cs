using UnityEngine;
using System.Collections;
using System.Collections.Generic;
public class Flash : MonoBehaviour
{

	public bool hurt;
	public Material whiteMaterial;  // Public field to assign the white material in the Inspector
	public Material redMaterial;    // Public field to assign the red material in the Inspector
	/// <summary>
	/// Captured once in Start; ResetWht restores exactly these, so material changes made to the
	/// renderers later are lost on reset.
	/// </summary>
	private Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>(); // To store the original materials
	public Renderer[] renderers;    // Array to store the children's renderers

	void Start()
	{
		renderers = GetComponentsInChildren<Renderer>();

	foreach (Renderer rend in renderers)
		{

		// Store the original materials
			Material[] initialMaterials = rend.materials;
			originalMaterials[rend] = initialMaterials;


		}
	}

	void Update()
	{

				FlashData();


		}

	void FlashData()
	{
		// Setting hurt from outside triggers one flash; it is cleared here so the next frame does
		// not start another.
		if (hurt)
			{
				StartCoroutine(Damage());
				hurt = false;
			}


		}

	/// <summary>
	/// Red, then white, then the original materials, about 0.01 s apart, so at most frame rates
	/// each step shows for about one frame.
	/// </summary>
	IEnumerator Damage(){
		FlashRed();
		yield return new WaitForSeconds(.01f);
		FlashWht();
		yield return new WaitForSeconds(.01f);
		ResetWht();
		yield return new WaitForSeconds(.01f);
		ResetWht();

		}

	void FlashWht()
	{
	foreach (Renderer rend in renderers)
		{

			// Every slot is replaced so renderers with several materials flash completely.
			Material[] newMaterials = new Material[rend.materials.Length];
			for (int i = 0; i < rend.materials.Length; i++)
			{
				newMaterials[i] = whiteMaterial;  // Set the white material for each material
			}
			rend.materials = newMaterials;  // Apply the white material(s)

		}

		}
	void FlashRed()
	{
	foreach (Renderer rend in renderers)
		{

			Material[] newMaterials = new Material[rend.materials.Length];
			for (int i = 0; i < rend.materials.Length; i++)
			{
				newMaterials[i] = redMaterial;  // Set the red material for each material
			}
			rend.materials = newMaterials;  // Apply the red material(s)

		}

		}

	void ResetWht()
	{
		foreach (var kvp in originalMaterials)
		{
			kvp.Key.materials = kvp.Value;  // Revert to original materials for each renderer
		}
	}

	}
