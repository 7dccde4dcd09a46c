// The scenes of each program, built in code as the scene files would hold them. Fields set here are
// the scene's serialized values: the engine wakes the objects after they are all in place.
using UnityEngine;

static class Scenes
{
    public static void RegisterServer()
    {
        Engine.RegisterScene("SelriliaServer", () => Server(true));
        Engine.RegisterScene("NebulaScene", () => Nebula(Server(false)));
    }

    /// <summary>The headset scene: the builder, on an object that the scene holds inactive until its server
    /// address is set, makes the rig when it wakes; the passthrough occlusion is the scene's own.</summary>
    public static void RegisterQuest(string serverIp)
    {
        Engine.RegisterScene("SelriliaQuestClient", () =>
        {
            var scene = new GameObject("Selrilia Quest Scene");
            scene.SetActive(false);
            scene.AddComponent<Selrilia.VR.SelriliaQuestSceneBuilder>().defaultServerIp = serverIp;
            scene.SetActive(true);
            new GameObject("Passthrough Occlusion").AddComponent<Selrilia.VR.SelriliaPassthroughOcclusion>();
        });
    }

    /// <summary>CameraRig holding Main Camera with the stereo rig, and the server object with the stream
    /// plugin, the controller, the pairing server, the splat manager (which adds the library), the CUDA
    /// splats, the input, and in SelriliaServer the window (NebulaScene has its own).</summary>
    static Transform Server(bool window)
    {
        var rig = new GameObject("CameraRig");
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(rig.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<Selrilia.VR.SelriliaStereoCameraRig>();

        var server = new GameObject("Selrilia Server");
        server.AddComponent<SelriliaStreamPlugin>();
        server.AddComponent<SelriliaServerController>();
        server.AddComponent<SelriliaPairingServer>();
        server.AddComponent<SelriliaSplatManager>();
        server.AddComponent<SelriliaCudaSplats>();
        var input = server.AddComponent<SelriliaInputDispatcher>();
        server.AddComponent<SelriliaLocalInputSource>();
        if (window) server.AddComponent<SelriliaServerUI>();
        // The console shows what reaches the dispatcher's listeners (the per-frame position aside).
        input.OnInputEvent += e =>
        {
            if (e.eventType != SelriliaNative.SelriliaInputEventType.MousePosition)
                Debug.Log($"[host] input {e.source} {e.eventType} key={e.scancode} button={e.button} pressed={e.pressed} delta={e.delta} wheel={e.wheelDelta}");
        };
        return rig.transform;
    }

    /// <summary>The nebula flythrough: the dolly on CameraRig, the animated set pieces, the headset
    /// receiver on Main Camera (the first scene's auto-attached one goes with that scene), and the
    /// IMGUI control panel as the window.</summary>
    static void Nebula(Transform rig)
    {
        rig.gameObject.AddComponent<NebulaCameraFly>().Configure(rig, rig.GetChild(0), 1.5f, -20f, 60f);
        rig.GetChild(0).gameObject.AddComponent<Selrilia.VR.SelriliaVRServerReceiver>();
        GameObject.Find("Selrilia Server").AddComponent<SelriliaControlPanel>();
        new GameObject("Nebula Core").AddComponent<NebulaSlowSpin>().Configure(new Vector3(0f, 4f, 1f));
        var ring = new GameObject("Halo Ring");
        ring.transform.position = new Vector3(0f, 0f, 25f);
        ring.AddComponent<NebulaRingPulse>().Configure(0.02f, 0.25f);
        var ship = new GameObject("Courier Ship");
        ship.transform.position = new Vector3(6f, 2f, 10f);
        ship.AddComponent<NebulaShipDrift>().Configure(Vector3.forward, 3f, -20f, 60f, 0.5f);
        var engine = new GameObject("Engine Glow");
        engine.transform.SetParent(ship.transform, false);
        engine.AddComponent<NebulaEnginePulse>().Configure(1.5f);
    }
}
