/*
 * Holds the PC-side options as one serializable object and keeps a single shared instance. The
 * first read of Current loads it from a JSON file under Application.persistentDataPath, falling
 * back to defaults if the file is absent or unreadable. Save writes the shared instance back to
 * the same file. Read and write errors are logged as warnings, not thrown.
 */
using System;
using System.IO;
using UnityEngine;

[Serializable]
public class SelriliaPcSettings
{
    /// <summary>
    /// Has no initializer, so it is 0 unless the settings file sets it.
    /// </summary>
    public int bitrateMbps;
    public bool portalAtHand;
    public float captureFps = 72f;
    public int renderFps = 72;
    public float locomotionSpeed = 2f;
    public float snapTurnDegrees = 30f;
    public bool groupMovement = true;
    public bool groupHostSteers = true;
    public int shDegree = 3;
    public int sortEveryNFrames = 2;
    public bool foveated = true;
    public string videoCodec = "hevc";
    public bool cudaSplats = true;
    public string libraryFolder = "";
    public int players = 2;
    public float lodBudgetMillions = 4f;
    public bool panelVisible = true;
    public float portalDistance = 1f;

    private static SelriliaPcSettings current;

    private static string FilePath =>
        Path.Combine(Application.persistentDataPath, "selrilia-pc-settings.json");

    public static SelriliaPcSettings Current
    {
        get
        {
            // Cached after the first access, so edits to the file made later are not picked up.
            if (current != null)
                return current;
            try
            {
                if (File.Exists(FilePath))
                    current = JsonUtility.FromJson<SelriliaPcSettings>(File.ReadAllText(FilePath));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelriliaServerController] settings unreadable, defaults used: " + e.Message);
            }
            // Also covers a null result from FromJson, so callers always get an instance.
            return current ?? (current = new SelriliaPcSettings());
        }
    }

    public static void Save()
    {
        try
        {
            // Goes through Current, so a Save before any read first loads or creates the instance.
            // The whole file is rewritten as indented JSON.
            File.WriteAllText(FilePath, JsonUtility.ToJson(Current, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[SelriliaServerController] settings not saved: " + e.Message);
        }
    }
}
