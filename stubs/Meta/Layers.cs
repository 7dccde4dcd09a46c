// Stand-in for the headset SDK's compositor layers (OVROverlay, OVRPassthroughLayer): their settings are
// kept; with no compositor, nothing is drawn.
using UnityEngine;

public class OVROverlay : MonoBehaviour
{
    public enum OverlayType { Overlay = 2 }
    public enum OverlayShape { Quad = 0 }

    public OverlayType currentOverlayType = OverlayType.Overlay;
    public OverlayShape currentOverlayShape = OverlayShape.Quad;
    public bool isDynamic;
    public bool noDepthBufferTesting = true;
    public bool isAlphaPremultiplied;
    /// <summary>One texture per eye, left first.</summary>
    public Texture[] textures = new Texture[] { null, null };
}

public class OVRPassthroughLayer : MonoBehaviour
{
    /// <summary>Hides the passthrough without removing the layer.</summary>
    public bool hidden;
}
