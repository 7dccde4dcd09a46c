/*
 * Draws the PC-side operation panel with Unity's immediate-mode GUI and reads and writes every
 * setting straight on the server controller singleton. Update flips the panel's visibility with
 * F1. OnGUI then draws either a small reopen button or the full panel, with its sections stacked
 * in a scroll view. Each toggle and slider hands its result back to a controller property on every
 * OnGUI pass, changed or not. Styles are built on the first OnGUI pass. The placement editor keeps
 * text typed into its fields in a dictionary so that it survives from one frame to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Selrilia.VR;

/// <summary>
/// The operation panel of the PC. Drawn with IMGUI on top of everything (no
/// UI setup needed in the scene) and hidden with F1.
/// </summary>
public class SelriliaControlPanel : MonoBehaviour
{
    /// <summary>
    /// Panel width in pixels; the panel is anchored 10 px from the screen's right edge.
    /// </summary>
    const float Width = 440f;

    /// <summary>
    /// Cached controller, filled by the Controller property; the drawing methods use it directly,
    /// after OnGUI has checked Controller.
    /// </summary>
    SelriliaServerController c;
    /// <summary>
    /// Scroll position, stored here because IMGUI keeps no state between frames.
    /// </summary>
    Vector2 scroll;
    /// <summary>
    /// Name of the one library item whose placement editor is open, or null; it also prefixes the
    /// keys in the typing dictionary.
    /// </summary>
    string expanded;
    /// <summary>
    /// Text of the folder field; DrawLibrary refills it from the controller whenever it is empty.
    /// </summary>
    string folderField = "";

    /// <summary>
    /// Set on the first EnsureStyles call so that the styles and textures are created only once.
    /// </summary>
    bool stylesReady;
    GUIStyle panelStyle;
    GUIStyle titleStyle;
    GUIStyle headerStyle;
    GUIStyle labelStyle;
    GUIStyle dimStyle;
    GUIStyle toggleStyle;
    GUIStyle buttonStyle;
    GUIStyle smallButtonStyle;
    GUIStyle fieldStyle;
    /// <summary>
    /// One-pixel textures used as the panel and section-header backgrounds.
    /// </summary>
    Texture2D panelTex;
    Texture2D sectionTex;

    void Update()
    {
        // F1 does nothing until a controller exists.
        if (Input.GetKeyDown(KeyCode.F1) && Controller != null)
            Controller.PanelVisible = !Controller.PanelVisible;
    }

    /// <summary>
    /// Until an instance is found, each access looks up Instance again and then caches it; Unity's
    /// overloaded null check also treats a destroyed controller as null, which triggers a new
    /// lookup.
    /// </summary>
    SelriliaServerController Controller => c != null ? c : c = SelriliaServerController.Instance;

    // The panel scrolls: it may not fit on the screen.
    void OnGUI()
    {
        // Besides skipping the frame, this check fills c for the direct uses below.
        if (Controller == null) return;
        EnsureStyles();
        // Lower depth draws on top of the GUI of other scripts.
        GUI.depth = -100;

        // When hidden, only a 122×30 button remains, placed 132 px from the right edge.
        if (!c.PanelVisible) {
            if (GUI.Button(new Rect(Screen.width - 132, 10f, 122f, 30f), "Splatara  (F1)", buttonStyle))
                c.PanelVisible = true;
            return;
        }

        // Full screen height minus 10 px top and bottom; on a 1920×1080 screen the box starts at x
        // 1470 and is 1060 px tall.
        var area = new Rect(Screen.width - Width - 10f, 10f, Width, Screen.height - 20);
        GUI.Box(area, GUIContent.none, panelStyle);
        // Content is inset by 14 px at each side and 10 px at top and bottom inside the box.
        GUILayout.BeginArea(new Rect(area.x + 14f, area.y + 10f, area.width - 28f, area.height - 20f));

        GUILayout.BeginHorizontal();
        GUILayout.Label("Splatara Cloud Renderer", titleStyle);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Hide (F1)", smallButtonStyle, GUILayout.Width(100f)))
            c.PanelVisible = false;
        GUILayout.EndHorizontal();

        // The order of these calls is the order of the sections on screen.
        scroll = GUILayout.BeginScrollView(scroll);
        DrawStatus();
        DrawStream();
        DrawMovement();
        DrawQuality();
        DrawLibrary();
        GUILayout.EndScrollView();

        GUILayout.EndArea();
    }

    void DrawStatus()
    {
        Section("Headsets");
        GUILayout.Label(string.Format("PC rendering: {0:F0} fps", c.PcFps), labelStyle);
        // One line per session slot; an empty slot reads "no headset".
        for (int i = 0; i < c.SessionCount; i++) {
            SelriliaTrackedPlayer player = c.Player(i);
            // A null endpoint makes the address empty in the formatted text instead of throwing.
            string who = player != null
                ? string.Format("{0} ({1})", c.HeadsetName(player.ClientId), player.EndPoint?.Address)
                : "no headset";
            GUILayout.Label(string.Format("Player {0}: {1} — video {2}", i + 1, who,
                SelriliaServerController.StateName(c.SessionState(i))), labelStyle);
        }
        if (!c.HasTrackingReceiver)
            GUILayout.Label("No tracking receiver in the scene", dimStyle);
        // Pairing requests and paired headsets belong to the Headsets section.
        DrawPairing();
    }

    void DrawPairing()
    {
        // The whole pairing block is skipped when no pairing server is present.
        if (!c.PairingPresent) return;
        GUILayout.Space(6f);

        // Each pending request gets its own Accept and Refuse pair; the answer is passed to the
        // controller only when one is clicked.
        foreach (SelriliaPairingServer.Request request in c.PendingPairings()) {
            // The name is the headset's own text: a zero-width space after each '<' keeps it from
            // being read as markup that could hide or fake the code.
            GUILayout.Label("<b>" + request.questName.Replace("<", "<\u200B") + "</b> wants to pair. Code: <size=22><b>" +
                SelriliaServerController.FormatCode(request.code) + "</b></size>", labelStyle);
            GUILayout.Label("Accept only if the headset shows the same code.", dimStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Accept", buttonStyle))
                c.AnswerPairing(request, true);
            if (GUILayout.Button("Refuse", buttonStyle))
                c.AnswerPairing(request, false);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        // Each paired headset gets a Remove button that removes it by its id.
        List<SelriliaPairingServer.PairedHeadset> paired = c.PairedHeadsets();
        GUILayout.Label(paired.Count == 0 ? "Paired headsets: none" : "Paired headsets:", labelStyle);
        foreach (SelriliaPairingServer.PairedHeadset headset in paired) {
            GUILayout.BeginHorizontal();
            // The date is greyed through a color tag, which works because labelStyle has rich text
            // on.
            GUILayout.Label(headset.name + "  <color=#9AA3AD>since " + headset.pairedAt + "</color>", labelStyle);
            if (GUILayout.Button("Remove", smallButtonStyle, GUILayout.Width(80f)))
                c.RemoveHeadset(headset.id);
            GUILayout.EndHorizontal();
        }

        // A non-null reason means pairing is unavailable, and it replaces the instructions.
        GUILayout.Label(c.PairingUnavailableReason != null
            ? "Pairing unavailable: " + c.PairingUnavailableReason + "."
            : "To add a headset: in the Quest app, X opens the server list; pick \"" + c.ServerName + "\", then accept here.",
            dimStyle);
    }

    void DrawStream()
    {
        Section("Video stream");
        // The manual bitrate slider only appears while automatic bitrate is off.
        c.BitrateAuto = GUILayout.Toggle(c.BitrateAuto, " Bitrate chosen by the headset", toggleStyle);
        if (!c.BitrateAuto) {
            GUILayout.Label(string.Format("Bitrate: {0} Mbit/s", c.BitrateMbps), labelStyle);
            // Rounding keeps the bitrate to whole Mbit/s between 10 and 200.
            c.BitrateMbps = Mathf.RoundToInt(GUILayout.HorizontalSlider(c.BitrateMbps, 10f, 200f));
            GUILayout.Label("Higher = sharper, but beyond what the Wi-Fi can carry, latency shoots up (~50 recommended).", dimStyle);
        } else {
            GUILayout.Label("The headset requests its bitrate when it connects (50 Mbit/s by default).", dimStyle);
        }

        c.Foveated = GUILayout.Toggle(c.Foveated, " Sharp center (foveation)", toggleStyle);
        GUILayout.Label(c.Foveated
            ? "The center of the view gets ~2.3x more detail for about the same rendering cost. The headset follows automatically."
            : "Uniform image: less sharp at the center.", dimStyle);

        c.Hevc = GUILayout.Toggle(c.Hevc, " HEVC codec (H.265)", toggleStyle);
        // The restart hint appears while the player count differs from what the server runs with,
        // as reported by PlayersNeedRestart.
        GUILayout.Label(string.Format("Headsets at once: {0}", c.Players) +
            (c.PlayersNeedRestart ? " (restart the server to apply)" : ""), dimStyle);
        // Player count is rounded to a whole number from 1 to 4.
        c.Players = Mathf.RoundToInt(GUILayout.HorizontalSlider(c.Players, 1f, 4f));
        GUILayout.Label((c.Hevc
                ? "Same decode cost on the Quest (hardware), finer detail at the same bitrate."
                : "H.264: the fallback if HEVC misbehaves.") +
            (c.CodecNeedsRestart ? " Restart the server to apply." : " Encoder: " + c.EncoderName), dimStyle);

        GUILayout.Label(string.Format("Frames sent: {0:F0} /s", c.CaptureFps), labelStyle);
        // Capture rate is not rounded here; the label just shows it with no decimals.
        c.CaptureFps = GUILayout.HorizontalSlider(c.CaptureFps, 30f, 120f);
        GUILayout.Label("72 recommended: above that, the Quest falls behind decoding.", dimStyle);

        GUILayout.Label(string.Format("PC render cap: {0} fps", c.RenderFps), labelStyle);
        c.RenderFps = Mathf.RoundToInt(GUILayout.HorizontalSlider(c.RenderFps, 30f, 144f));
    }

    void DrawMovement()
    {
        // Movement settings only matter with a tracking receiver, so the section is skipped
        // without one.
        if (!c.HasTrackingReceiver) return;
        Section("Movement (joysticks)");
        GUILayout.Label(string.Format("Speed: {0:F1} m/s", c.LocomotionSpeed), labelStyle);
        c.LocomotionSpeed = GUILayout.HorizontalSlider(c.LocomotionSpeed, 0.5f, 6f);
        GUILayout.Label(string.Format("Snap turn: {0:F0}°", c.SnapTurnDegrees), labelStyle);
        c.SnapTurnDegrees = GUILayout.HorizontalSlider(c.SnapTurnDegrees, 15f, 90f);
        GUILayout.Label("Right stick: left / right turns, up / down raises or lowers the view.", dimStyle);

        c.GroupMovement = GUILayout.Toggle(c.GroupMovement, " Move together (headsets in the same room)", toggleStyle);
        // Host steering is only offered in group mode; the return skips the solo-mode hint.
        if (c.GroupMovement) {
            c.HostSteers = GUILayout.Toggle(c.HostSteers, " Only the host steers", toggleStyle);
            GUILayout.Label(c.HostSteers
                ? "The host (first headset of the room) moves the whole group; the others' sticks do nothing."
                : "Every headset's sticks move the whole group.", dimStyle);
            return;
        }
        GUILayout.Label("Each headset moves on its own: people in the same room no longer match the scene.", dimStyle);
    }

    void DrawQuality()
    {
        // The Gaussians section is skipped when the scene has no splats.
        if (!c.HasSplats) return;
        Section("Gaussians");
        c.SplatsVisible = GUILayout.Toggle(c.SplatsVisible, " Show the gaussians", toggleStyle);

        // The rasterizer toggle only shows when CUDA support is present; the text beneath covers
        // three cases: unavailable with its status, enabled, or falling back to gsplat.
        if (c.CudaPresent) {
            c.CudaEnabled = GUILayout.Toggle(c.CudaEnabled, " CUDA tile rasterizer", toggleStyle);
            GUILayout.Label(c.CudaAvailable
                ? (c.CudaEnabled
                    ? "Splats drawn front to back by CUDA, stopping once a pixel is opaque."
                    : "Splats drawn by gsplat (blended quads).")
                : "CUDA unavailable: " + c.CudaStatus + ". gsplat draws the splats.", dimStyle);
            // The LoD budget slider only shows while CUDA is both available and enabled.
            if (c.CudaAvailable && c.CudaEnabled) {
                // Invariant formatting keeps '.' as the decimal mark; the drawn count and cut time
                // appear only once something has been drawn (value above zero).
                GUILayout.Label(Invariant($"LoD budget: {c.LodBudgetMillions:F1} M splats") +
                    (c.LodDrawnMillions > 0f ? Invariant($"  ·  drawn {c.LodDrawnMillions:F2} M (cut {c.LodCutMs:F0} ms)") : ""),
                    labelStyle);
                c.LodBudgetMillions = GUILayout.HorizontalSlider(c.LodBudgetMillions, 0.5f, 12f);
                GUILayout.Label("LoD files (.rad): splats shown at once, finer where the headsets look and close by. Lower = faster, higher = sharper far away.", dimStyle);
            }
        }

        GUILayout.Label(string.Format("Color detail (SH): {0} {1}", c.ShDegree,
            c.ShDegree == 0 ? "(flat color, fastest)" : ""), labelStyle);
        // Degree is rounded to a whole number from 0 to 3; 0 adds the "fastest" note.
        c.ShDegree = Mathf.RoundToInt(GUILayout.HorizontalSlider(c.ShDegree, 0f, 3f));
        GUILayout.Label(string.Format("Sort: every {0} frames", c.SortEveryNFrames), labelStyle);
        c.SortEveryNFrames = Mathf.RoundToInt(GUILayout.HorizontalSlider(c.SortEveryNFrames, 1f, 4f));
    }

    void DrawLibrary()
    {
        // The Library section is skipped without a library.
        if (!c.HasLibrary) return;
        Section("Library");

        // Clearing the field completely brings the controller's folder back on the next pass.
        if (string.IsNullOrEmpty(folderField))
            folderField = c.LibraryFolder;
        GUILayout.Label("Folder (subfolders included, .ply / .spz / .rad):", labelStyle);
        folderField = GUILayout.TextField(folderField, fieldStyle);

        GUILayout.BeginHorizontal();
        // Typed text only becomes the library folder when this button is pressed.
        if (GUILayout.Button("Use this folder", buttonStyle))
            c.SetLibraryFolder(folderField);
        if (GUILayout.Button("Open", buttonStyle, GUILayout.Width(80f)))
            c.OpenLibraryFolder();
        if (GUILayout.Button("Refresh", buttonStyle, GUILayout.Width(90f)))
            c.RescanLibrary();
        GUILayout.EndHorizontal();

        GUILayout.Label(c.LibraryStatus, dimStyle);
        GUILayout.Label(!c.ConverterAvailable
            ? "build-lod.exe missing (StreamingAssets/Tools): no conversion to .rad."
            : ".rad = level-of-detail version of a .ply (\"Convert\", the .ply stays): opens at once and streams from the disk, finer where the headsets look (CUDA).",
            dimStyle);

        // The && means no button is laid out at all unless something is active.
        if (c.AnyActive && GUILayout.Button("Unload all", buttonStyle))
            c.UnloadAll();

        // One boxed row per item: name and status on the left, action buttons on the right.
        foreach (SelriliaSplatLibrary.Item item in c.LibraryItems) {
            GUILayout.BeginHorizontal(GUI.skin.box);
            GUILayout.BeginVertical();
            GUILayout.Label(item.Name, labelStyle);
            GUILayout.Label(FormatSize(item.SizeKB) + " · " + StateName(item.State) + LodLabel(c.ItemLod(item)), dimStyle);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();

            // As with "Unload all", the Convert button only exists when the item can be converted.
            if (c.CanConvert(item) && GUILayout.Button("Convert to .rad", smallButtonStyle, GUILayout.Width(120f)))
                c.Convert(item);

            // The same active flag picks both the button label and the call made on click.
            bool active = SelriliaServerController.IsActive(item);
            if (GUILayout.Button(active ? "Unload" : "Load", buttonStyle, GUILayout.Width(96f))) {
                if (active) c.Unload(item);
                else c.Load(item);
            }

            if (item.State == SelriliaLibraryProtocol.EntryState.Loaded) {
                // Clicking the open item's button closes it; clicking another item moves the
                // single editor there.
                if (GUILayout.Button(expanded == item.Name ? "▲" : "Place", smallButtonStyle, GUILayout.Width(60f)))
                    expanded = expanded == item.Name ? null : item.Name;
            }
            GUILayout.EndHorizontal();

            // The editor hides once the item is no longer Loaded, even though expanded may still
            // hold its name.
            if (expanded == item.Name && item.State == SelriliaLibraryProtocol.EntryState.Loaded)
                DrawPlacement(item);
        }

        // The empty-folder message needs the folder to exist, so a wrong path shows only the
        // status line.
        if (c.LibraryFolderExists && c.LibraryItems.Count == 0)
            GUILayout.Label("No .ply / .spz in this folder.", dimStyle);
    }

    void DrawPlacement(SelriliaSplatLibrary.Item item)
    {
        // A null placement starts from a default Placement; every field is copied into a new
        // object so the item's own placement is only changed through SetPlacement.
        SelriliaSplatLibrary.Placement current = item.Placement ?? new SelriliaSplatLibrary.Placement();
        var edited = new SelriliaSplatLibrary.Placement {
            position = current.position,
            yaw = current.yaw,
            scale = current.scale,
            coordinates = current.coordinates,
            hasView = current.hasView,
            viewPosition = current.viewPosition,
            viewDirection = current.viewDirection,
            viewTanHalf = current.viewTanHalf
        };
        edited.position.x = Nudge("Left / right (m)", current.position.x, 0.1f);
        edited.position.y = Nudge("Height (m)", current.position.y, 0.1f);
        edited.position.z = Nudge("Forward / back (m)", current.position.z, 0.1f);
        // Yaw wraps into [0, 360): 345 plus 15 gives 0, and 0 minus 15 gives 345.
        edited.yaw = Mathf.Repeat(Nudge("Rotation (°)", current.yaw, 15f), 360f);
        // Scale is floored at 0.01, so pressing minus at 0.05 gives 0.01, not -0.05.
        edited.scale = Mathf.Max(0.01f, Nudge("Scale", current.scale, 0.1f));

        // SetPlacement only runs when something changed; Vector3 != is Unity's approximate
        // comparison, like Approximately for the floats.
        if (edited.position != current.position ||
            !Mathf.Approximately(edited.yaw, current.yaw) ||
            !Mathf.Approximately(edited.scale, current.scale))
            c.SetPlacement(item, edited);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Source frame", labelStyle, GUILayout.Width(170f));
        // Each click moves the item to the next source frame through the controller; per the note
        // below, that reloads the file.
        if (GUILayout.Button(SelriliaServerController.SourceFrame(item) + "  ▸", smallButtonStyle, GUILayout.Width(144f)))
            c.NextSourceFrame(item);
        GUILayout.EndHorizontal();
        GUILayout.Label("Saved next to the file (.selrilia.json) and applied on the next load. Changing the frame reloads the file (upside down: try RDF / RUB).", dimStyle);
    }

    // Each placement field's text as typed: a start such as "-" or "1." that doesn't parse yet, or
    // parses to the value, stays in the field instead of the value's own text.
    readonly Dictionary<string, string> typing = new Dictionary<string, string>();

    /// <summary>
    /// Draws one row of minus, text field and plus, and returns the possibly changed value rounded
    /// to three decimals. The key pairs the open item with the label, so typed text is kept per
    /// item and per field.
    /// </summary>
    float Nudge(string label, float value, float step)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, labelStyle, GUILayout.Width(170f));
        string key = expanded + "/" + label;
        if (GUILayout.Button("−", smallButtonStyle, GUILayout.Width(32f))) {
            value -= step;
            // Dropping the typed text makes the field show the stepped value on this frame.
            typing.Remove(key);
        }
        // Shows at most two decimals in invariant culture: 1.234 shows as "1.23".
        string shown = value.ToString("0.##", CultureInfo.InvariantCulture);
        // Typed text is shown again while it doesn't parse (such as "-") or parses to the current
        // value ("1." for 1); once the value differs, for example after a step, the value's own
        // text wins.
        if (typing.TryGetValue(key, out string typed) && (!TryNumber(typed, out float was) || was == value))
            shown = typed;
        string text = GUILayout.TextField(shown, fieldStyle, GUILayout.Width(80f));
        // Accepts a comma as the decimal mark, so "1,5" parses as 1.5 whatever the system culture.
        // Text that doesn't parse leaves the value unchanged, and so does text left as shown: the
        // two decimals shown would otherwise replace a finer saved value.
        if (text != shown) {
            // The raw text is stored even when it doesn't parse, so it stays in the field next
            // frame.
            typing[key] = text;
            if (TryNumber(text, out float parsed))
                value = parsed;
        }
        if (GUILayout.Button("+", smallButtonStyle, GUILayout.Width(32f))) {
            value += step;
            typing.Remove(key);
        }
        GUILayout.EndHorizontal();
        // Rounding to thousandths cleans step sums: 0.1 added three times returns 0.3 rather than
        // 0.30000001.
        return Mathf.Round(value * 1000f) / 1000f;
    }

    /// <summary>
    /// NumberStyles.Float also accepts exponents, so "1e-2" gives 0.01; with no thousands separator
    /// allowed, "1,000" becomes "1.000" and parses as 1.
    /// </summary>
    static bool TryNumber(string text, out float value) =>
        float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Returns a suffix starting with " · " for an item's status line; progress runs 0 to 1, so
    /// 0.42 shows "reading 42 %". Any other status adds nothing.
    /// </summary>
    static string LodLabel(SelriliaServerController.LodInfo lod)
    {
        switch (lod.status) {
            case SelriliaServerController.LodStatus.Streaming:
                return string.Format(" · <color=#F2C14E>reading {0:F0} %</color>", lod.progress * 100f);
            case SelriliaServerController.LodStatus.Rad:
                return " · LoD";
            case SelriliaServerController.LodStatus.Ready:
                return " · <color=#5BE38A>.rad ready</color>";
            case SelriliaServerController.LodStatus.Converting:
                return " · <color=#F2C14E>" + SelriliaServerController.ConvertingText(lod) + "</color>";
            case SelriliaServerController.LodStatus.Queued:
                return " · conversion queued";
            case SelriliaServerController.LodStatus.Failed:
                return " · <color=#F26D6D>conversion failed (see the log)</color>";
            default:
                return "";
        }
    }

    /// <summary>
    /// Any state other than Loaded, Loading or Failed reads "not loaded".
    /// </summary>
    static string StateName(SelriliaLibraryProtocol.EntryState state)
    {
        switch (state) {
            case SelriliaLibraryProtocol.EntryState.Loaded:
                return "<color=#5BE38A>loaded</color>";
            case SelriliaLibraryProtocol.EntryState.Loading:
                return "<color=#F2C14E>loading…</color>";
            case SelriliaLibraryProtocol.EntryState.Failed:
                return "<color=#F26D6D>failed (see the log)</color>";
            default:
                return "not loaded";
        }
    }

    /// <summary>
    /// Sizes arrive in KB; below 1024×1024 KB they show whole MB (512000 gives "500 MB"), above
    /// that GB with one decimal (2097152 gives "2.0 GB").
    /// </summary>
    static string FormatSize(uint kb)
    {
        if (kb < 1024u * 1024u)
            return string.Format("{0:F0} MB", kb / 1024f);
        return string.Format("{0:F1} GB", kb / (1024f * 1024f));
    }

    /// <summary>
    /// Formats an interpolated string with invariant culture.
    /// </summary>
    static string Invariant(FormattableString s) => FormattableString.Invariant(s);

    void Section(string title)
    {
        // 10 px gap before each header keeps sections apart.
        GUILayout.Space(10f);
        GUILayout.Label(title, headerStyle);
    }

    void EnsureStyles()
    {
        // The flag is set first, so styles are built once; they copy GUI.skin, which is why this
        // runs from OnGUI.
        if (stylesReady) return;
        stylesReady = true;

        // Panel alpha 0.94 lets the scene show faintly through the panel.
        panelTex = SolidTexture(new Color(0.08f, 0.09f, 0.11f, 0.94f));
        sectionTex = SolidTexture(new Color(0.16f, 0.18f, 0.22f, 1f));

        panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = panelTex } };
        titleStyle = new GUIStyle(GUI.skin.label) {
            fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = Color.white }
        };
        headerStyle = new GUIStyle(GUI.skin.label) {
            fontSize = 15, fontStyle = FontStyle.Bold, padding = new RectOffset(8, 8, 4, 4),
            normal = { textColor = new Color(0.55f, 0.8f, 1f), background = sectionTex }
        };
        labelStyle = new GUIStyle(GUI.skin.label) {
            fontSize = 14, richText = true, wordWrap = true,
            normal = { textColor = new Color(0.92f, 0.93f, 0.95f) }
        };
        // Built from labelStyle, so it inherits rich text and word wrap, which the colored status
        // suffixes in dim labels rely on.
        dimStyle = new GUIStyle(labelStyle) {
            fontSize = 12, normal = { textColor = new Color(0.62f, 0.65f, 0.7f) }
        };
        toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14 };
        var toggleText = new Color(0.92f, 0.93f, 0.95f);
        // Text color is set for the on, off and hover states so that toggle text stays light in
        // each of them.
        toggleStyle.normal.textColor = toggleStyle.onNormal.textColor =
            toggleStyle.hover.textColor = toggleStyle.onHover.textColor = toggleText;
        buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fixedHeight = 28f };
        smallButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, fixedHeight = 24f };
        fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 14, fixedHeight = 24f };
    }

    static Texture2D SolidTexture(Color color)
    {
        var tex = new Texture2D(1, 1);
        // HideAndDontSave keeps the texture out of the hierarchy, unsaved, and alive across scene
        // loads.
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixel(0, 0, color);
        tex.Apply();
        return tex;
    }

    public SelriliaControlPanel() {
    }
}
