/*
 * Four components animate decorative objects each frame from values set once through Configure: a
 * steady spin, a spinning ring with a small scale pulse, a ship drifting along a wrapped z range
 * with sideways sway, and an engine scale pulse. Without Configure, the ring and engine scales
 * collapse to zero.
 */
using UnityEngine;
public class NebulaSlowSpin:MonoBehaviour{
    private Vector3 degreesPerSecond;
    public void Configure(Vector3 degreesPerSecond){this.degreesPerSecond=degreesPerSecond;}
    private void Update(){transform.Rotate(degreesPerSecond*Time.deltaTime,Space.Self);}
}
public class NebulaRingPulse:MonoBehaviour{
    private float rotateSpeed;
    private float pulseSpeed;
    private Vector3 baseScale;
    public void Configure(float rotateSpeed,float pulseSpeed){
        this.rotateSpeed=rotateSpeed;
        this.pulseSpeed=pulseSpeed;
        baseScale=Vector3.one;
    }
    private void Update(){
        // rotateSpeed counts full turns per second about local z.
        transform.Rotate(0F,0F,rotateSpeed*360F*Time.deltaTime,Space.Self);
        // Scale swings between 0.955 and 1.045, pulseSpeed cycles per second.
        float scale=1F+Mathf.Sin(Time.time*pulseSpeed*Mathf.PI*2F)*0.045F;
        transform.localScale=baseScale*scale;
    }
}
public class NebulaShipDrift:MonoBehaviour{
    private Vector3 direction;
    private Vector3 lateralAxis;
    private float speed;
    private float startZ;
    private float endZ;
    private float phase;
    private Vector3 initialPosition;
    public void Configure(Vector3 direction,float speed,float startZ,float endZ,float phase){
        this.direction=direction.normalized;
        this.speed=speed;
        this.startZ=startZ;
        this.endZ=endZ;
        this.phase=phase;
        initialPosition=transform.position;
        lateralAxis=Vector3.Cross(this.direction,Vector3.up);
        // A near-vertical direction gives an almost zero cross product, so the sway axis falls
        // back to world right.
        if(lateralAxis.sqrMagnitude<0.01F)lateralAxis=Vector3.right;
        lateralAxis.Normalize();
    }
    private void Update(){
        // Keeps the wrap length at least 1 when endZ is not above startZ.
        float length=Mathf.Max(1F,endZ-startZ);
        // For startZ 0, endZ 10, z 3, speed 2 and time 5, Repeat(13,10) is 3, so distance is 0.
        float distance=startZ+Mathf.Repeat(initialPosition.z-startZ+Time.time*speed,length)-initialPosition.z;
        Vector3 sway=lateralAxis*Mathf.Sin(Time.time*0.9F+phase)*0.22F;
        transform.position=initialPosition+direction*distance+sway;
        transform.Rotate(0F,0F,Mathf.Sin(Time.time*0.63F+phase)*8F*Time.deltaTime,Space.Self);
    }
}
public class NebulaEnginePulse:MonoBehaviour{
    private float speed;
    private Vector3 baseScale;
    public void Configure(float speed){
        this.speed=speed;
        baseScale=Vector3.one;
    }
    private void Update(){
        // Scale swings between 0.88 and 1.12.
        float pulse=1F+Mathf.Sin(Time.time*speed*Mathf.PI*2F)*0.12F;
        transform.localScale=baseScale*pulse;
    }
}
