/*
 * Moves a camera rig forward along Z in a looping dolly and adds a slow sinusoidal sway to the
 * child camera's local position and rotation. Configure must supply both transforms before Advance
 * does anything, and Advance runs every frame from Update.
 */
using UnityEngine;


[DisallowMultipleComponent]
public class NebulaCameraFly : MonoBehaviour
{
    Transform rig;
    Transform camT;
    float speed;
    float startZ;
    float endZ;           
    float t;

    public bool enableFlyDrift = true;
    public bool isVRControlled = false;
    [Tooltip("Stops the forward dolly (set by SelriliaSplatManager while a splat scene is loaded)")]
    public bool freezeDolly;

    public void Configure(Transform rig, Transform camT, float speed, float startZ, float endZ)
    {
        this.rig = rig;
        this.camT = camT;
        this.speed = speed;
        this.startZ = startZ;
        this.endZ = endZ;
        t = 0f;
    }

    void Update()
    {
        Advance(Time.deltaTime);
    }

    public void Advance(float dt)
    {
        if (rig == null || camT == null) return;
        // Freezing also stops t, so the drift pauses too and resumes from the same phase.
        if (freezeDolly) return;

        t += dt;
        float range = endZ - startZ;
        // Repeat wraps the distance travelled into the range, e.g. startZ 0, endZ 100, speed 10 at
        // t=12 gives z=20.
        float z = startZ + Mathf.Repeat(t * speed, range);
        rig.position = new Vector3(0f, 0f, z);

        // Under VR control, camT's local pose is left untouched.
        if (enableFlyDrift && !isVRControlled)
        {
            // Sines at unrelated rates sum to a slow, irregular sway; X peaks near 4.2 units.
            float offsetX = Mathf.Sin(t * 0.31f) * 3.1f + Mathf.Sin(t * 0.073f) * 1.1f;
            float offsetY = Mathf.Cos(t * 0.24f) * 1.9f + Mathf.Sin(t * 0.19f) * 0.55f;
            float offsetZ = Mathf.Sin(t * 0.15f) * 0.9f;
            camT.localPosition = new Vector3(offsetX, offsetY, offsetZ);

            float yawDeg = Mathf.Sin(t * 0.14f) * 8.5f;
            float pitchDeg = Mathf.Sin(t * 0.18f) * 4.5f;
            float rollDeg = Mathf.Sin(t * 0.10f) * 5.5f + Mathf.Sin(t * 0.031f) * 2.0f;
            camT.localRotation = Quaternion.Euler(pitchDeg, yawDeg, rollDeg);
        }
    }
}
