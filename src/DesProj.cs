using UnityEngine;

/// <summary>
/// Projectile that is held still for its first frames, then launched once, and swaps to shards on
/// impact.
/// </summary>
public class DesProj : MonoBehaviour {

    public GameObject piece;
    public GameObject shards;
    public Rigidbody[] rigs;
    public Rigidbody rig;
    public float f;
    public float t;

    /// <summary>
    /// Counts Update calls, so the hold lasts five frames whatever the frame rate.
    /// </summary>
    private float framesSinceSpawned;

    bool done;

    void Awake()
    {
    }

	// Update is called once per frame
	void Update()
	{
		
		framesSinceSpawned++;
        // Faces opposite the velocity on the first frame and after the launch, so the heading
        // outlasts the hold and the push along -forward goes along the spawn velocity.
        if (framesSinceSpawned < 2 || done)
            transform.rotation = Quaternion.LookRotation(-1 * rig.velocity);

        // Held at rest for the first frames; the launch is a single velocity change of f.
        if (framesSinceSpawned < 5)
        {
            rig.velocity *= 0;
            rig.angularVelocity *= 0;
        }
        else if (!done)
        {
            rig.AddForce(transform.forward * -1 * f, ForceMode.VelocityChange);
            done = true;
        }
	}

    void OnCollisionEnter(Collision other)
    {
        // Collisions during the hold frames are ignored so the projectile cannot break at spawn.
        if (framesSinceSpawned < 5)
            return;

        // Shards are reparented first so they remain when this object's piece is hidden.
        shards.transform.SetParent(transform.parent);
        piece.SetActive(false);
        shards.SetActive(true);
        foreach (Rigidbody shardRig in rigs)
        {
            shardRig.velocity = -1 * other.impactForceSum;
        }
        Instantiate(Resources.Load("destructionSound"), transform.position, transform.rotation);
    }
}
