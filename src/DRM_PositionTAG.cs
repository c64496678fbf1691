using UnityEngine;


/// <summary>
/// Empty component, usable only as a marker to find objects by type.
/// </summary>
public class DRM_PositionTAG : MonoBehaviour {

	// Use this for initialization
	void Start () 
	{
	
	}
	
	// Update is called once per frame
	void Update () 
	{
	
	}
}
