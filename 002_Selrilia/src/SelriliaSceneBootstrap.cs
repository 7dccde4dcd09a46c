/*
 * Before the first scene loads, reads a --selrilia-scene command-line argument and, if one is
 * given, redirects startup to that scene. It subscribes to sceneLoaded. When the first scene to
 * load is not the requested one, it loads the requested scene once, and it unsubscribes when the
 * requested scene reports loaded. With no argument it does nothing.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class SelriliaSceneBootstrap
{
    private static string requestedScene;
    private static bool loadRequested;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init()
    {
        // NormalizeSceneName returns null for a missing or blank argument, so that case ends here
        // without subscribing.
        requestedScene = NormalizeSceneName(GetArg("--selrilia-scene"));
        if (string.IsNullOrEmpty(requestedScene))
            return;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // loadRequested limits the redirect to one LoadScene call. If the startup scene already is
        // the requested one, the second branch runs and unsubscribes at once. Names compare
        // case-insensitively.
        if (!loadRequested && !scene.name.Equals(requestedScene, StringComparison.OrdinalIgnoreCase))
        {
            loadRequested = true;
            // LoadScene by name only works for scenes included in the build.
            SceneManager.LoadScene(requestedScene);
        }
        else if (scene.name.Equals(requestedScene, StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log("[selrilia] scene ready: " + scene.name);
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }

    static string GetArg(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // Accepts both "--selrilia-scene X" and "--selrilia-scene=X"; the first match wins, and the
            // flag as the last argument with no value is ignored.
            if (args[i] == name && i + 1 < args.Length)
                return args[i + 1];
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                return args[i].Substring(name.Length + 1);
        }
        return null;
    }

    static string NormalizeSceneName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        string value = raw.Trim();
        // "nebula" in any casing is an alias for NebulaScene. A path such as
        // "Assets/Scenes/Foo.unity" becomes "Foo", and anything else is used as given after
        // trimming.
        if (value.Equals("nebula", StringComparison.OrdinalIgnoreCase))
            return "NebulaScene";
        if (value.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            return Path.GetFileNameWithoutExtension(value);
        return value;
    }
}
