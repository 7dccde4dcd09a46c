/*
 * Runs an in-headset panel that lists the scenes a connected PC reports, loads or unloads them,
 * finds and pairs PCs, and adjusts a walk-in portal. Network callbacks assemble chunked listings
 * under a lock and chunked JPEG thumbnails into a concurrent queue. Each frame, Update takes a
 * snapshot of that state, turns finished JPEGs into textures, reads controller and hand input,
 * redraws the active view and ray-casts the pointing hand against the panel. The UI is built on
 * first open as a 1500 × 1000-unit world-space canvas. That canvas is either placed in the scene
 * directly or rendered by two cameras into textures that an OVROverlay quad shows. Presses become
 * library commands with a short-lived local state override and one resend, or calls into the
 * servers and client components.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.XR;

namespace Selrilia.VR
{
    /// <summary>
    /// On-headset scene picker: the same library as the desktop menu.
    /// Menu (or Y) opens the panel in front of you; point either
    /// controller (or a pinching hand) at a tile and pull the trigger to
    /// load or unload that scene. Any number of scenes can be loaded at
    /// once.
    /// </summary>
    public class SelriliaQuestLibraryMenu : MonoBehaviour
    {
        /// <summary>
        /// Feature names read from the XR device by string. TryRay prefers this pointer pose and
        /// falls back to devicePosition and deviceRotation when a device does not report it.
        /// </summary>
        private static readonly InputFeatureUsage<Vector3> PointerPosition = new InputFeatureUsage<Vector3>("PointerPosition");
        private static readonly InputFeatureUsage<Quaternion> PointerRotation = new InputFeatureUsage<Quaternion>("PointerRotation");
        /// <summary>
        /// Top and bottom gradient colours for generated initials icons. GeneratedIcon picks one
        /// pair per name from a string hash, so the same name always gets the same colours.
        /// </summary>
        private static readonly (Color top, Color bottom)[] Palette =
        {
            (new Color(1.00f, 0.62f, 0.25f), new Color(0.93f, 0.33f, 0.16f)),
            (new Color(0.36f, 0.66f, 1.00f), new Color(0.15f, 0.38f, 0.92f)),
            (new Color(0.80f, 0.50f, 1.00f), new Color(0.55f, 0.25f, 0.90f)),
            (new Color(0.35f, 0.85f, 0.55f), new Color(0.10f, 0.60f, 0.40f)),
            (new Color(1.00f, 0.45f, 0.70f), new Color(0.88f, 0.20f, 0.50f)),
            (new Color(0.30f, 0.85f, 0.90f), new Color(0.10f, 0.55f, 0.75f)),
        };
        private static readonly Color Glass = new Color(0.11f, 0.11f, 0.13f, 0.82f);
        private static readonly Color Green = new Color(0.19f, 0.82f, 0.35f);
        private static readonly Color Blue = new Color(0.04f, 0.52f, 1f);
        /// <summary>
        /// One Tile per grid slot, PerPage of them, reused across pages. DrawLibrary rebinds each
        /// one to the entry at page × PerPage + slot every frame.
        /// </summary>
        private readonly List<Tile> tiles = new List<Tile>();
        private readonly List<ServerRow> serverRows = new List<ServerRow>();
        /// <summary>
        /// Every Button made by AddButton lands here: dock, view, card and keypad buttons alike.
        /// HitTest walks this list last, and Redraw colours all of them except those with their own
        /// colouring.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Last portal distance in metres read from the client in DrawPortal. The − and + buttons
        /// send this value minus or plus 0.25.
        /// </summary>
        private float portalDistance = 1f;
        /// <summary>
        /// Indicator dots under the grid. Build makes eight, so only the first eight pages get a
        /// dot.
        /// </summary>
        private readonly List<Image> pageDots = new List<Image>();
        private const int ServerRows = 5;
        private const int Columns = 4;
        private const int Rows = 3;
        /// <summary>
        /// Twelve tiles per page. A listing of 25 entries gives (25 + 11) / 12 = 3 pages.
        /// </summary>
        private const int PerPage = Columns * Rows;
        /// <summary>
        /// Canvas size in design units. With the canvas scaled by 0.001 each unit is a millimetre,
        /// so the panel measures 1.5 m by 1 m.
        /// </summary>
        private const float CanvasWidth = 1500;
        private const float CanvasHeight = 1000;
        private const float IconSize = 190;
        /// <summary>
        /// Column pitch. Columns sit at (col − 1.5) × 300, giving −450, −150, 150 and 450.
        /// </summary>
        private const float CellX = 300;
        private const float FirstRowY = 300;
        /// <summary>
        /// Row pitch below FirstRowY. The three rows sit at y = 300, 30 and −240.
        /// </summary>
        private const float CellY = 270;
        /// <summary>
        /// Vertical centre of the dock, and the default y that AddButton uses.
        /// </summary>
        private const float DockY = -455;
        /// <summary>
        /// Metres from the head to the panel along the flattened gaze, used by PlaceInFront.
        /// </summary>
        private const float Distance = 1.4f;
        /// <summary>
        /// Layer drawn only by the compositor-layer UI cameras. BuildLayer removes it from the
        /// culling mask of every other camera that exists at that moment.
        /// </summary>
        private const int UiLayer = 30;
        // Layer texture pixels per 1000 canvas units.
        private const int TexturePixelsPerMeter = 1200;
        /// <summary>
        /// Library shows the scene grid, Servers the PC list, and Portal the walk-in portal
        /// settings. Update, Redraw and HitTest all branch on this value.
        /// </summary>
        private enum View { Library, Servers, Portal }

        /// <summary>
        /// Global shader vector holding the portal view of the eye being rendered. SetPortalEye
        /// sets it per UI camera; without a right-eye camera, UpdatePortalView sets it from the
        /// head position.
        /// </summary>
        private static readonly int PortalViewId = Shader.PropertyToID("_SelriliaPortalView");
        /// <summary>
        /// Material properties of a tile's portal icon, written for each tile in DrawLibrary.
        /// </summary>
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int DepthRefId = Shader.PropertyToID("_DepthRef");
        private static readonly int HoverId = Shader.PropertyToID("_Hover");
        private static readonly int LoadedId = Shader.PropertyToID("_Loaded");
        private static readonly int ScaleId = Shader.PropertyToID("_Scale");
        private static readonly int BoxSizeId = Shader.PropertyToID("_BoxSize");
        private static readonly int PadId = Shader.PropertyToID("_Pad");
        /// <summary>
        /// Global matrix from world space into the canvas design space divided by 1000, set every
        /// frame in UpdatePortalView.
        /// </summary>
        private static readonly int CanvasToPanelId = Shader.PropertyToID("_SelriliaCanvasToPanel");
        /// <summary>
        /// Found in Start on this object or anywhere in the scene. Either one may stay null, and
        /// every use checks for that.
        /// </summary>
        private SelriliaQuestClient client;
        private SelriliaQuestServers servers;
        private Transform head;
        private Canvas canvas;
        private Font font;
        private Sprite rounded;
        private Text clockText;
        private Text statusText;
        private Text messageText;
        private Text serversTitle;
        private GameObject libraryView;
        private GameObject serversView;
        private GameObject pairingCard;
        private Text pairingTitle;
        private Text pairingCode;
        private Text pairingHint;
        private Button pairingButton;
        private Image cursor;
        private LineRenderer laser;
        private Button libraryButton;
        private Button serversButton;
        private Button prevButton;
        private Button nextButton;
        private Button unloadButton;
        private Button occlusionButton;
        private Button addAddressButton;
        private GameObject addressCard;
        private Text addressText;
        private Text addressHint;
        private Button addressAdd;
        private string addressError;
        private GameObject portalView;
        private Text portalTitle;
        private Text portalDistanceText;
        private Text portalHint;
        private Button portalButton;
        private Button portalToggle;
        private Button portalFront;
        private Button portalHand;
        private Button portalNearer;
        private Button portalFarther;
        private Button portalPlace;
        private bool portalHost;
        private bool portalEnabled;
        private bool portalAtHand;
        private const float CubePad = 2.2f;
        /// <summary>
        /// Whether the panel shows. Only SetOpen changes it, and SetOpen also toggles the canvas,
        /// cameras, overlay and client stick suppression.
        /// </summary>
        private bool open;
        private View view = View.Library;
        /// <summary>
        /// Current library page. Update clamps it every open frame, so a shrinking listing or the
        /// &lt; and &gt; buttons never leave it out of range.
        /// </summary>
        private int page;
        /// <summary>
        /// Time of the next listing request. SendCommand pulls it to 150 ms ahead, and SetOpen
        /// resets it to zero so a request goes out on the next frame.
        /// </summary>
        private float nextRequest;
        /// <summary>
        /// Set by the first check made three seconds into the run, so the unpaired auto-open
        /// happens once at most.
        /// </summary>
        private bool autoOpened;
        /// <summary>
        /// Time at which Update dismisses the pairing card and returns to Library; a negative value
        /// means nothing is scheduled.
        /// </summary>
        private float backToLibraryAt = -1f;
        // World-locked in the tracking space, placed in front of the head
        // whenever the panel opens.
        private Transform panel;
        // Compositor-layer path: the panel is uploaded as its own quad
        // overlay, so it draws on top of the eye buffer.
        private bool useLayer;
        /// <summary>
        /// Left (or only) UI camera, rendering the canvas into uiTexture. It exists only on the
        /// compositor-layer path.
        /// </summary>
        private Camera uiCamera;
        private RenderTexture uiTexture;
        // Per-eye portal view: eye offset in the panel frame plus the
        // distance to the panel plane.
        private Vector4 portalViewLeft;
        private Vector4 portalViewRight;
        // Stereo: a separate right-eye camera renders its own texture, and
        // both textures are handed to the overlay together.
        private RenderTexture uiTextureRight;
        private Camera uiCameraRight;
        private OVROverlay overlay;
        /// <summary>
        /// Revision whose chunks are being collected in pending. A chunk with a different revision
        /// throws the partial set away.
        /// </summary>
        private uint pendingRevision;
        /// <summary>
        /// Revision of the last complete listing, sent back with every listing request.
        /// </summary>
        private uint listingRevision;
        private readonly object listingLock = new object();
        /// <summary>
        /// Chunks of the revision being assembled, keyed by chunk index and guarded by listingLock.
        /// </summary>
        private readonly Dictionary<int, SelriliaLibraryProtocol.Chunk> pending = new Dictionary<int, SelriliaLibraryProtocol.Chunk>();
        private List<SelriliaLibraryProtocol.Entry> listing = new List<SelriliaLibraryProtocol.Entry>();
        private string listingStatus = "";
        private bool listingReceived;
        /// <summary>
        /// Bumped for every complete listing. Update compares it with seenStamp to record when a
        /// listing last arrived.
        /// </summary>
        private int listingStamp;
        private int seenStamp;
        /// <summary>
        /// Starts far in the past, so the scene does not count as fresh before the first listing.
        /// Update treats a listing older than 6 s as stale.
        /// </summary>
        private float lastListingAt = -100;
        // Thumbnails stream in over the control channel (packet type 9):
        // assembled chunks queue up here and become textures in Update.
        private readonly Dictionary<string, (uint version, byte[][] parts, int have)> thumbParts = new Dictionary<string, (uint, byte[][], int)>();
        private readonly ConcurrentQueue<(string entry, uint version, byte[] jpeg)> thumbsReady = new ConcurrentQueue<(string, uint, byte[])>();
        private readonly Dictionary<string, (uint version, Texture2D texture)> thumbs = new Dictionary<string, (uint, Texture2D)>();
        // Portal-mode icon depth: a double-width thumbnail carries a depth
        // map in its right half (white = near); this keeps the decoded
        // texture (for the material) and its brightest value as the
        // reference.
        private readonly Dictionary<string, (Texture2D texture, float refValue)> thumbDepths = new Dictionary<string, (Texture2D, float)>();
        // Re-ask for a thumbnail, but not every frame while one is in
        // flight.
        private readonly Dictionary<string, float> thumbAskedAt = new Dictionary<string, float>();
        /// <summary>
        /// Initials icons cached by name, so the per-pixel RoundedIcon pass runs once per name.
        /// </summary>
        private readonly Dictionary<string, Texture2D> generatedIcons = new Dictionary<string, Texture2D>();
        // What the user just did, shown until the server catches up.
        private readonly Dictionary<string, (SelriliaLibraryProtocol.EntryState state, float until)> local = new Dictionary<string, (SelriliaLibraryProtocol.EntryState, float)>();
        // Which hand drives the beam — it follows the last trigger pulled.
        private XRNode laserHand = XRNode.RightHand;
        /// <summary>
        /// Previous-frame states of the buttons and triggers, kept for rising-edge detection.
        /// </summary>
        private bool wasMenu;
        private bool wasX;
        private bool wasLeftTrigger;
        private bool wasRightTrigger;
        /// <summary>
        /// Whatever HitTest returned last frame: a Tile, ServerRow, RowForget or Button, or null.
        /// The draw methods compare against it to colour the hovered item, and a change to a new
        /// non-null item fires a light haptic pulse.
        /// </summary>
        private object hovered;
        /// <summary>
        /// Last stick direction (−1, 0 or 1). A page turns only when the direction changes, so the
        /// stick must come back inside the threshold before the next turn.
        /// </summary>
        private int stickDirection;
        /// <summary>
        /// A single pending repeat of the last command; a null name means none. Update sends it
        /// once its time has come and then clears it.
        /// </summary>
        private (SelriliaLibraryProtocol.Command op, string name, float at) resend;
        /// <summary>
        /// Created on the first load started from a tile and kept afterwards. Update feeds it the
        /// entry's state while it reports Active.
        /// </summary>
        private SelriliaQuestPortalEntry portalEntry;
        private Shader portalShader;
        // Where the panel sits, in the head's parent space.
        private Vector3 placedPosition;
        private Quaternion placedRotation;

        /// <summary>
        /// Wires the menu to the client and the server list and chooses the rendering path; the UI
        /// itself is built on first open. useLayer is true only on Android, and only while the
        /// provisioning extra selrilia_ui_layer is not 0 (an absent extra counts as 1).
        /// </summary>
        private void Start()
        {
            client = GetComponent<SelriliaQuestClient>() ?? FindAnyObjectByType<SelriliaQuestClient>();
            servers = GetComponent<SelriliaQuestServers>() ?? FindAnyObjectByType<SelriliaQuestServers>();
            if (client != null)
            {
                client.LibraryStateReceived += OnLibraryPacket;
            }
            if (servers != null)
            {
                servers.Paired += OnPaired;
            }
            // Makes sure an OVRManager exists, creating a bare one when the scene has none.
            if (FindAnyObjectByType<OVRManager>() == null)
            {
                new GameObject("OVRManager").AddComponent<OVRManager>();
            }
            useLayer = Application.platform == RuntimePlatform.Android
                       && SelriliaQuestProvisioning.GetIntExtra("selrilia_ui_layer", 1) != 0;
            Debug.Log("[SelriliaLibraryMenu] ready: Menu or Y opens the Splatara home, X the servers ("
                      + (useLayer ? "compositor layer" : "eye buffer") + ")");
        }

        /// <summary>
        /// Undoes Start and BuildLayer. It unsubscribes, hands the sticks back to the client,
        /// releases both render textures, unhooks the per-eye callback and clears the scene-shown
        /// flag.
        /// </summary>
        private void OnDestroy()
        {
            if (client != null)
            {
                client.LibraryStateReceived -= OnLibraryPacket;
                client.SuppressSticks = false;
            }
            if (servers != null)
            {
                servers.Paired -= OnPaired;
            }
            if (uiTexture != null)
            {
                uiTexture.Release();
            }
            if (uiTextureRight != null)
            {
                uiTextureRight.Release();
            }
            RenderPipelineManager.beginCameraRendering -= SetPortalEye;
            SelriliaQuestScene.Shown = false;
        }

        // After pairing, go back to the library once the card has been
        // read.
        private void OnPaired()
        {
            // Update checks this time each frame. 2.5 s after pairing it dismisses the card and
            // switches to Library.
            backToLibraryAt = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Assembles a listing from state chunks; thumbnail packets are diverted before decoding.
        /// Chunks of one revision collect in pending, and the listing is published only when
        /// indices 0 to count − 1 are all present. For example, with count 3, chunks 0 and 2 wait;
        /// chunk 1 completes the set, and the entries are appended in index order. All of this runs
        /// under listingLock, which Update also takes to read a consistent snapshot.
        /// </summary>
        private void OnLibraryPacket(VRTrackingPacket packet)
        {
            if (packet.packetType == VRTrackingPacket.PacketTypeThumbChunk)
            {
                OnThumbChunk(packet);
                return;
            }

            if (!SelriliaLibraryProtocol.TryDecodeState(packet.control, packet.controlLength, out SelriliaLibraryProtocol.Chunk chunk))
            {
                return;
            }
            lock (listingLock)
            {
                // A chunk of any other revision, newer or older, starts the collection over, so
                // two listings never mix.
                if (chunk.revision != pendingRevision)
                {
                    pending.Clear();
                    pendingRevision = chunk.revision;
                }
                pending[chunk.index] = chunk;
                // Fewer distinct chunks than announced: keep waiting.
                if (pending.Count < chunk.count)
                {
                    return;
                }
                var entries = new List<SelriliaLibraryProtocol.Entry>(chunk.totalEntries);
                for (int i = 0; i < chunk.count; i++)
                {
                    // Every index from 0 upward must be present. If one is absent, the listing
                    // waits for further chunks and nothing is published.
                    if (!pending.TryGetValue(i, out SelriliaLibraryProtocol.Chunk part))
                    {
                        return;
                    }
                    entries.AddRange(part.entries);
                }
                // Assigns a new list instead of editing the old one, so a snapshot Update already
                // took is not changed underneath it.
                listing = entries;
                listingStatus = chunk.status;
                listingRevision = chunk.revision;
                listingReceived = true;
                listingStamp++;
            }
        }

        // Thumbnails arrive in pieces: each entry keeps its own chunk set,
        // keyed by version so a re-render under the same name never mixes
        // two roundtrips.
        private void OnThumbChunk(VRTrackingPacket packet)
        {
            if (!SelriliaLibraryProtocol.TryDecodeThumb(packet.control, packet.controlLength, out SelriliaLibraryProtocol.ThumbChunk chunk))
            {
                return;
            }
            // thumbParts is guarded by its own lock. A finished JPEG leaves through the concurrent
            // queue, so texture creation happens in Update.
            lock (thumbParts)
            {
                // A new entry, a new version or a different chunk count starts an empty set,
                // dropping any partial set under the older version.
                if (!thumbParts.TryGetValue(chunk.entry, out var set) || set.version != chunk.version || set.parts.Length != chunk.count)
                {
                    set = (chunk.version, new byte[chunk.count][], 0);
                }
                // A repeated chunk is ignored, so have counts distinct indices only.
                if (set.parts[chunk.index] == null)
                {
                    set.parts[chunk.index] = chunk.data;
                    set.have++;
                }
                // The tuple is a copy but its parts array is shared. Storing the tuple back keeps
                // the updated have count.
                if (set.have < set.parts.Length)
                {
                    thumbParts[chunk.entry] = set;
                    return;
                }
                thumbParts.Remove(chunk.entry);
                // Joins the parts in index order. Chunks of 1000, 1000 and 300 bytes give a
                // 2300-byte JPEG.
                int total = 0;
                foreach (var part in set.parts)
                {
                    total += part.Length;
                }
                var jpeg = new byte[total];
                int offset = 0;
                foreach (var part in set.parts)
                {
                    Buffer.BlockCopy(part, 0, jpeg, offset, part.Length);
                    offset += part.Length;
                }
                thumbsReady.Enqueue((chunk.entry, chunk.version, jpeg));
            }
        }

        /// <summary>
        /// Per-frame driver, in a fixed order. First come input edges, then the timers, listing
        /// polls and resends. Next it takes a locked snapshot of the listing, decodes queued
        /// thumbnails and updates the portal view. Only while the panel is open does it go on to
        /// paging, thumbnail requests, redraw, pointing and layer placement.
        /// </summary>
        private void Update()
        {
            // Menu or Y toggles the panel; X toggles the servers view.
            var left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            var right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            bool menu = (left.isValid && left.TryGetFeatureValue(CommonUsages.menuButton, out bool menuButton) && menuButton)
                        || (left.isValid && left.TryGetFeatureValue(CommonUsages.secondaryButton, out bool yButton) && yButton)
                        || OVRInput.Get(OVRInput.Button.Start, OVRInput.Controller.All)
                        || OVRInput.Get(OVRInput.RawButton.Y, OVRInput.Controller.All);
            bool toggleServers = (left.isValid && left.TryGetFeatureValue(CommonUsages.primaryButton, out bool xButton) && xButton)
                                 || OVRInput.Get(OVRInput.RawButton.X, OVRInput.Controller.All);
            // Hand tracking: the menu gesture opens the panel too.
            menu |= SelriliaHandInput.MenuPressed;
            // Rising edge only, so holding Menu or Y toggles once.
            if (menu && !wasMenu)
            {
                SetOpen(!open);
            }
            if (toggleServers && !wasX)
            {
                // X while the Servers view is already open closes the panel; otherwise it switches
                // to Servers and opens the panel if needed.
                if (open && view == View.Servers)
                {
                    SetOpen(false);
                }
                else
                {
                    view = View.Servers;
                    if (!open)
                    {
                        SetOpen(true);
                    }
                }
            }
            wasMenu = menu;
            wasX = toggleServers;

            // An unpaired boot lands on the Servers view ready to find the
            // PC.
            if (!autoOpened && Time.unscaledTime > 3)
            {
                autoOpened = true;
                if (!SelriliaQuestProvisioning.IsProvisioned)
                {
                    view = View.Servers;
                    SetOpen(true);
                }
            }
            // Scheduled by OnPaired.
            if (backToLibraryAt > 0 && Time.unscaledTime >= backToLibraryAt)
            {
                backToLibraryAt = -1;
                servers?.Dismiss();
                view = View.Library;
            }

            // Polls the listing every 0.5 s while open and every 1.5 s while closed, only while
            // connected. Each request carries the revision of the last complete listing.
            if (Time.unscaledTime >= nextRequest && client != null && client.IsConnected)
            {
                nextRequest = Time.unscaledTime + (open ? 0.5f : 1.5f);
                byte[] request = SelriliaLibraryProtocol.EncodeRequest(listingRevision);
                client.SendControl(VRTrackingPacket.PacketTypeLibraryRequest, request, request.Length);
            }
            // The single resend that Activate schedules 200 ms after a press.
            if (resend.name != null && Time.unscaledTime >= resend.at)
            {
                SendCommand(resend.op, resend.name);
                resend = default;
            }

            List<SelriliaLibraryProtocol.Entry> entries;
            string status;
            bool received;
            // Copies only references under the lock. Because OnLibraryPacket replaces the list
            // rather than editing it, this snapshot stays the same for the rest of the frame.
            lock (listingLock)
            {
                entries = listing;
                status = listingStatus;
                received = listingReceived;
                if (listingStamp != seenStamp)
                {
                    seenStamp = listingStamp;
                    lastListingAt = Time.unscaledTime;
                }
            }
            bool connected = client != null && client.IsConnected;
            // The scene counts as shown only when connected, a listing arrived in the last 6 s, at
            // least one entry is Loaded, and the server is not full.
            bool fresh = Time.unscaledTime - lastListingAt < 6;
            SelriliaQuestScene.Shown = connected && fresh && AnyLoaded(entries) && (client == null || !client.ServerFull);

            // Portal mode clears itself once the scene is actually there:
            // server says Loaded and the scene is shown.
            if (portalEntry != null && portalEntry.Active)
            {
                // An entry that has left the listing counts as Failed. The first argument turns
                // true once the entry is Loaded and the scene shown; the second turns true once it
                // has failed or been unloaded.
                int index = entries.FindIndex(e => e.name == portalEntry.EntryName);
                var state = index >= 0 ? StateOf(entries[index]) : SelriliaLibraryProtocol.EntryState.Failed;
                portalEntry.SetState(state == SelriliaLibraryProtocol.EntryState.Loaded && SelriliaQuestScene.Shown,
                                     state == SelriliaLibraryProtocol.EntryState.Failed || state == SelriliaLibraryProtocol.EntryState.Unloaded);
            }
            // Thumbnails assembled by OnThumbChunk become textures here, on the frame loop.
            while (thumbsReady.TryDequeue(out var thumb))
            {
                StoreThumb(thumb.entry, thumb.version, thumb.jpeg);
            }

            UpdatePortalView();

            // PC discovery runs only while the Servers view is on screen.
            if (servers != null)
            {
                servers.Discovering = open && view == View.Servers;
            }

            // Closed: no paging, drawing or aiming this frame.
            if (!open)
            {
                ShowLaser(false);
                return;
            }

            // At least one page, even for an empty listing. For example, 25 entries give 3 pages
            // and 0 entries give 1.
            int pages = Mathf.Max(1, (entries.Count + PerPage - 1) / PerPage);
            page = Mathf.Clamp(page, 0, pages - 1);

            if (view == View.Library)
            {
                TurnPages(left, right, pages);
                RequestThumbs(entries);
            }

            Redraw(entries, status, received, connected, pages);
            Point(left, right, entries);
            // Layer path: put the quad back at its placed pose, then clear both textures to
            // transparent.
            if (useLayer)
            {
                PlaceLayer();
                ClearLayerTexture();
            }
        }

        // Clears the layer textures to transparent.
        private void ClearLayerTexture()
        {
            if (uiTexture == null)
            {
                return;
            }
            // Restores the previously active render target after clearing, so other rendering
            // keeps its target.
            var previous = RenderTexture.active;
            RenderTexture.active = uiTexture;
            GL.Clear(true, true, new Color(0, 0, 0, 0));
            if (uiTextureRight != null)
            {
                RenderTexture.active = uiTextureRight;
                GL.Clear(true, true, new Color(0, 0, 0, 0));
            }
            RenderTexture.active = previous;
        }

        // Each UI camera gets its own eye's portal view just before it
        // renders.
        private void SetPortalEye(ScriptableRenderContext context, Camera cam)
        {
            // Runs for every camera the render pipeline draws. Only the two UI cameras change the
            // global vector; all others leave it as it is.
            if (cam == uiCamera)
            {
                Shader.SetGlobalVector(PortalViewId, portalViewLeft);
            }
            else if (cam == uiCameraRight)
            {
                Shader.SetGlobalVector(PortalViewId, portalViewRight);
            }
        }

        // Stick paging: one page per push past the threshold; a hand swipe
        // turns a page as well.
        private void TurnPages(InputDevice left, InputDevice right, int pages)
        {
            // The active stick is the one deflected furthest: never sum
            // two deflections into one push.
            float x = 0;
            // The left stick is the default. The right one takes over only when it is deflected
            // strictly further.
            var stickHand = left;
            if (left.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 leftStick))
            {
                x = leftStick.x;
            }
            if (right.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 rightStick) && Mathf.Abs(rightStick.x) > Mathf.Abs(x))
            {
                x = rightStick.x;
                stickHand = right;
            }
            // Dead zone of ±0.7. For example, x = 0.8 gives 1, x = −0.5 gives 0, and x = −0.9
            // gives −1.
            int direction = x > 0.7f ? 1 : x < -0.7f ? -1 : 0;
            // A swipe moves by its own amount on each frame it is reported, independent of the
            // stick edge logic.
            if (SelriliaHandInput.SwipeX != 0)
            {
                page = Mathf.Clamp(page + SelriliaHandInput.SwipeX, 0, pages - 1);
            }
            // Only a change of direction turns a page, so holding the stick out turns exactly one.
            if (direction != 0 && direction != stickDirection)
            {
                int next = Mathf.Clamp(page + direction, 0, pages - 1);
                // A short haptic tick only when the page really changes. A push at the first or
                // last page stays silent.
                if (next != page && stickHand.isValid)
                {
                    stickHand.SendHapticImpulse(0, 0.12f, 0.012f);
                }
                page = next;
            }
            stickDirection = direction;
        }

        /// <summary>
        /// Aims the laser from the active hand, hit-tests where it meets the panel, updates hover
        /// and dispatches a press. A press is a trigger or pinch rising edge on the hand that
        /// already owns the laser. A rising edge on the other hand only moves the laser to it.
        /// </summary>
        private void Point(InputDevice left, InputDevice right, List<SelriliaLibraryProtocol.Entry> entries)
        {
            // Either hand's trigger (or pinch) presses.
            left.TryGetFeatureValue(CommonUsages.trigger, out float leftHeld);
            right.TryGetFeatureValue(CommonUsages.trigger, out float rightHeld);
            // Both operands are evaluated (non-short-circuit |). A pinch of the same hand counts
            // as a full pull.
            bool triggerLeft = leftHeld > 0.7f | SelriliaHandInput.Pinching(true);
            bool triggerRight = rightHeld > 0.7f | SelriliaHandInput.Pinching(false);
            bool triggered = false;
            // Follow the trigger: pulling the other one grabs the laser;
            // pulling it on the hand that already owns it is a press.
            if (triggerLeft && !wasLeftTrigger)
            {
                triggered = laserHand == XRNode.LeftHand;
                laserHand = XRNode.LeftHand;
            }
            // If both triggers fire on one frame, the right hand ends up owning the laser, and its
            // ownership decides whether this counts as a press.
            if (triggerRight && !wasRightTrigger)
            {
                triggered = laserHand == XRNode.RightHand;
                laserHand = XRNode.RightHand;
            }
            wasLeftTrigger = triggerLeft;
            wasRightTrigger = triggerRight;
            bool handLeft = laserHand == XRNode.LeftHand;
            var hand = handLeft ? left : right;
            // Falls back to the other hand when the owning hand has neither a valid controller nor
            // a tracked hand.
            if (!hand.isValid && !SelriliaHandInput.Tracked(handLeft))
            {
                handLeft = !handLeft;
                hand = handLeft ? left : right;
            }

            object hit = null;
            if (TryRay(hand, handLeft, out Vector3 origin, out Vector3 direction))
            {
                // Aim at the panel plane and read the hit in centred
                // canvas-design units.
                Transform surface = Surface;

                // Hits closer than 5 cm, or none along the ray, count as a miss. A missed beam is
                // drawn 3 m long.
                var plane = new Plane(-surface.forward, surface.position);
                var ray = new Ray(origin, direction);
                Vector3 end = origin + direction * 3;
                bool aimed = plane.Raycast(ray, out float distance) && distance > 0.05f;
                Vector2 target = Vector2.zero;
                if (aimed)
                {
                    end = ray.GetPoint(distance);
                    target = ToCanvas(end);
                    // A hit beyond ±750 by ±500 design units is off the panel: no cursor and no
                    // hit.
                    aimed = Mathf.Abs(target.x) <= CanvasWidth / 2 && Mathf.Abs(target.y) <= CanvasHeight / 2;
                }
                if (aimed)
                {
                    hit = HitTest(target);
                }

                ShowLaser(true);
                laser.SetPosition(0, origin);
                laser.SetPosition(1, end);
                cursor.gameObject.SetActive(aimed);
                if (aimed)
                {
                    cursor.rectTransform.anchoredPosition = target;
                }
            }
            else
            {
                ShowLaser(false);
            }

            // Equals copes with null on either side. The light pulse fires on entering an item,
            // not on leaving one.
            if (!Equals(hit, hovered))
            {
                hovered = hit;
                if (hit != null && hand.isValid)
                {
                    hand.SendHapticImpulse(0, 0.15f, 0.015f);
                }
            }

            // Dispatches by the hit's type. Tiles load or unload, online server rows are passed to
            // Choose, the Forget badge arms or confirms, and enabled buttons run their action.
            if (triggered && hit != null)
            {
                if (hand.isValid)
                {
                    hand.SendHapticImpulse(0, 0.4f, 0.03f);
                }
                if (hit is Tile tile)
                {
                    Activate(tile.name, entries, tile);
                }
                else if (hit is ServerRow row)
                {
                    if (row.online)
                    {
                        servers?.Choose(row.id);
                    }
                }
                else if (hit is RowForget forgetRow)
                {
                    Forget(forgetRow.row.id);
                }
                else if (hit is Button button && button.enabled)
                {
                    button.action();
                }
            }
        }

        // Where the beam starts and which way it goes: the hand-tracking
        // pointer while the hand is tracked, otherwise the controller's
        // pointer pose (or its device pose).
        private bool TryRay(InputDevice hand, bool leftSide, out Vector3 origin, out Vector3 direction)
        {
            // Both outputs stay zero whenever false is returned.
            origin = direction = Vector3.zero;
            Vector3 localOrigin;
            Quaternion localRotation;
            if (SelriliaHandInput.Tracked(leftSide))
            {
                if (!SelriliaHandInput.TryPointer(leftSide, out localOrigin, out localRotation))
                {
                    return false;
                }
            }
            else
            {
                if (!hand.isValid)
                {
                    return false;
                }
                if (!hand.TryGetFeatureValue(PointerPosition, out localOrigin) || !hand.TryGetFeatureValue(PointerRotation, out localRotation))
                {
                    if (!hand.TryGetFeatureValue(CommonUsages.devicePosition, out localOrigin)
                        || !hand.TryGetFeatureValue(CommonUsages.deviceRotation, out localRotation))
                    {
                        return false;
                    }
                }
            }
            // Device and hand poses are in tracking space, the head's parent. Without a parent
            // they are used as world values unchanged.
            Transform parent = head != null ? head.parent : null;
            origin = parent != null ? parent.TransformPoint(localOrigin) : localOrigin;
            direction = parent != null ? parent.rotation * (localRotation * Vector3.forward) : localRotation * Vector3.forward;
            return true;
        }

        // The transform the panel's design units ride on: the layer quad
        // or the design canvas itself.
        private Transform Surface => useLayer && panel != null
            ? panel
            : canvas.transform;

        // Canvas-design (x, y) of a world point, from the panel centre: on
        // the layer quad the local units are converted through the canvas
        // size.
        private Vector2 ToCanvas(Vector3 world)
        {
            // The point is taken into the local space of the quad or of the canvas, whichever
            // Surface returns.
            Vector3 local = Surface.InverseTransformPoint(world);

            if (useLayer && panel != null)
            {
                // Quad-local units are scaled by the canvas size. For example, local (0.5, −0.5)
                // becomes (750, −500), which the caller's ±750 × ±500 check still accepts.
                return new Vector2(local.x * CanvasWidth, local.y * CanvasHeight);
            }

            // On the canvas, local units already are design units; the z part is dropped.
            return local;
        }

        /// <summary>
        /// Returns the interactive item under a design-space point, or null. An open address card
        /// or pairing card is modal, and only its own buttons respond. Otherwise it checks the
        /// tiles or server rows of the current view, then every visible button.
        /// </summary>
        private object HitTest(Vector2 point)
        {
            if (addressCard.activeSelf)
            {
                // While the address card is open, only its keypad, Cancel and Add respond, and
                // everything behind it is blocked.
                foreach (var button in addressButtons)
                {
                    if (Contains(button.background.rectTransform, point, 0f))
                    {
                        return button;
                    }
                }
                return null;
            }
            if (pairingCard.activeSelf)
            {
                // Only the card's own button is reachable while it shows.
                return pairingButton.background.gameObject.activeInHierarchy && Contains(pairingButton.background.rectTransform, point, 0f)
                    ? pairingButton
                    : null;
            }

            if (view == View.Library)
            {
                foreach (var tile in tiles)
                {
                    // Tiles get a 30-unit margin, so small gaps between cards still hit a card. A
                    // tile with no bound entry (name null) is skipped. A hovered tile at scale
                    // 1.08 has a half-size of 95 × 1.08 + 30 ≈ 133.
                    if (tile.root.gameObject.activeInHierarchy && tile.name != null && Contains(tile.root, point, 30f))
                    {
                        return tile;
                    }
                }
            }
            else
            {
                // In Portal view the rows' parent group is hidden, so activeInHierarchy is false
                // and this loop finds nothing. The Forget badge sits inside its row, so it is
                // tested before the row itself, in the row's own units.
                foreach (var row in serverRows)
                {
                    if (row.forget.background.gameObject.activeInHierarchy
                        && row.id != null
                        && Contains(row.forget.background.rectTransform, point - row.background.rectTransform.anchoredPosition, 0f))
                    {
                        return row.forget;
                    }
                    // Rows whose id DrawServers cleared are never hit.
                    if (row.background.gameObject.activeInHierarchy && row.id != null && Contains(row.background.rectTransform, point, 0f))
                    {
                        return row;
                    }
                }
            }

            // Dock and in-view buttons come last. Buttons inside hidden views or cards fail the
            // activeInHierarchy check.
            foreach (var button in buttons)
            {
                if (button.background.gameObject.activeInHierarchy && Contains(button.background.rectTransform, point, 0f))
                {
                    return button;
                }
            }
            return null;
        }

        /// <summary>
        /// Axis-aligned test in the rect's parent space around its anchoredPosition. The size is
        /// scaled by localScale.x on both axes and widened by margin. It treats the rect as
        /// centred, which every rect built here is, since new RectTransforms default to middle
        /// anchors and pivot.
        /// </summary>
        private static bool Contains(RectTransform rect, Vector2 point, float margin)
        {
            Vector2 half = rect.sizeDelta * 0.5f * rect.localScale.x + Vector2.one * margin;
            Vector2 local = point - rect.anchoredPosition;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y;
        }

        private void ShowLaser(bool visible)
        {
            // Both laser and cursor are null before Build. The checks avoid rewriting the same
            // state every frame.
            if (laser != null && laser.enabled != visible)
            {
                laser.enabled = visible;
            }
            if (!visible && cursor != null && cursor.gameObject.activeSelf)
            {
                cursor.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Toggles an entry. Loaded or Loading sends Unload; Unloaded and Failed send Load. The
        /// expected state shows for up to 3 s through local and StateOf, and a load started from a
        /// tile also starts the portal entry.
        /// </summary>
        private void Activate(string name, List<SelriliaLibraryProtocol.Entry> entries, Tile tile = null)
        {
            int index = entries.FindIndex(e => e.name == name);
            // The entry may have left the current listing, in which case nothing is sent.
            if (index < 0)
            {
                return;
            }
            var entry = entries[index];
            var state = StateOf(entry);
            bool wasActive = state == SelriliaLibraryProtocol.EntryState.Loaded || state == SelriliaLibraryProtocol.EntryState.Loading;
            var command = wasActive ? SelriliaLibraryProtocol.Command.Unload : SelriliaLibraryProtocol.Command.Load;
            SendCommand(command, entry.name);
            // The same idempotent command is sent once more, 200 ms after
            // the press, in case the first packet is lost.
            resend = (command, entry.name, Time.unscaledTime + 0.2f);
            local[entry.name] = (wasActive ? SelriliaLibraryProtocol.EntryState.Unloaded : SelriliaLibraryProtocol.EntryState.Loading,
                Time.unscaledTime + 3f);
            if (!wasActive && tile != null)
            {
                // Loads only: unloading stays in the library.
                EnterPortal(tile);
            }
        }

        // The tile leaves the panel toward the viewer, so the press reads
        // as "going in".
        private void EnterPortal(Tile tile)
        {
            // Needs a texture on the tile and a head to animate from; otherwise the panel simply
            // stays open.
            if (tile.shown == null || head == null)
            {
                return;
            }
            if (portalEntry == null)
            {
                portalEntry = gameObject.AddComponent<SelriliaQuestPortalEntry>();
            }
            // Depth is used only when the tile also has a real thumbnail; generated icons never
            // have a depth map.
            bool hasDepth = thumbDepths.TryGetValue(tile.name, out var depth) && thumbs.ContainsKey(tile.name);
            // Tile position: root is a child of the canvas, and on the
            // compositor layer the quad carries the canvas — compose.
            var c = Surface;
            Vector2 pos = tile.root.anchoredPosition;
            // On the layer path, the tile's design position is divided by the canvas size to get
            // quad-local units. For example, (−450, 300) becomes (−0.3, 0.3).
            Vector3 start = useLayer && panel != null
                ? c.TransformPoint(new Vector3(pos.x / CanvasWidth, pos.y / CanvasHeight, 0))
                : c.TransformPoint(pos);
            // When the portal entry declines to begin, the panel is not closed.
            if (!portalEntry.Begin(tile.name, tile.shown, hasDepth ? depth.texture : null, hasDepth ? depth.refValue : 1f, head, start,
                                   c.rotation, 0.19f))
            {
                return;
            }
            SetOpen(false);
        }

        /// <summary>
        /// Sends a single UnloadAll with an empty name. It then marks every entry not already
        /// Unloaded in the current listing as Unloaded for 3 s, so the tiles change before the
        /// server answers.
        /// </summary>
        private void UnloadAll()
        {
            List<SelriliaLibraryProtocol.Entry> entries;
            lock (listingLock)
            {
                // Read under the same lock that OnLibraryPacket writes with.
                entries = listing;
            }
            SendCommand(SelriliaLibraryProtocol.Command.UnloadAll, "");
            foreach (var entry in entries)
            {
                if (entry.state != SelriliaLibraryProtocol.EntryState.Unloaded)
                {
                    local[entry.name] = (SelriliaLibraryProtocol.EntryState.Unloaded, Time.unscaledTime + 3f);
                }
            }
        }

        /// <summary>
        /// Without a client nothing is sent. Otherwise the next listing request is pulled to 150 ms
        /// from now.
        /// </summary>
        private void SendCommand(SelriliaLibraryProtocol.Command op, string name)
        {
            if (client == null)
            {
                return;
            }
            byte[] buffer = SelriliaLibraryProtocol.EncodeCommand(op, name);
            client.SendControl(VRTrackingPacket.PacketTypeLibraryCommand, buffer, buffer.Length);
            nextRequest = Time.unscaledTime + 0.15f; // pull the listing right after our own change
        }

        /// <summary>
        /// Returns the state a tile shows. A local override from a press wins while its deadline
        /// has not passed and it still differs from the server, except that a server Loaded ends a
        /// pending Loading at once. For example: Load pressed, server still Unloaded, so Loading
        /// shows; server reports Loading, so the override is removed. After 3 s the server's state
        /// shows regardless. Each override that matches, has expired or is superseded is removed
        /// here.
        /// </summary>
        private SelriliaLibraryProtocol.EntryState StateOf(SelriliaLibraryProtocol.Entry entry)
        {
            if (local.TryGetValue(entry.name, out var pending))
            {
                if (Time.unscaledTime < pending.until
                    && entry.state != pending.state
                    && !(pending.state == SelriliaLibraryProtocol.EntryState.Loading
                         && entry.state == SelriliaLibraryProtocol.EntryState.Loaded))
                {
                    return pending.state;
                }
                local.Remove(entry.name);
            }
            return entry.state;
        }

        /// <summary>
        /// Reads server states only, not local overrides.
        /// </summary>
        private static bool AnyLoaded(List<SelriliaLibraryProtocol.Entry> entries)
        {
            foreach (var entry in entries)
            {
                if (entry.state == SelriliaLibraryProtocol.EntryState.Loaded)
                {
                    return true;
                }
            }
            return false;
        }

        // Fetch card art for the shown page (generated initials are shown
        // until an image arrives): at most two new requests per frame, and
        // a card that got no answer is re-asked after 2 s.
        private void RequestThumbs(List<SelriliaLibraryProtocol.Entry> entries)
        {
            if (client == null || !client.IsConnected)
            {
                return;
            }
            int sent = 0;
            // Walks only the current page and stops after two requests in this frame. An entry
            // with thumb 0 has no thumbnail, and one already stored under the same version needs
            // no request.
            for (int i = page * PerPage; i < Mathf.Min(entries.Count, (page + 1) * PerPage) && sent < 2; i++)
            {
                var entry = entries[i];
                if (entry.thumb == 0)
                {
                    continue;
                }
                if (thumbs.TryGetValue(entry.name, out var have) && have.version == entry.thumb)
                {
                    continue;
                }
                if (thumbAskedAt.TryGetValue(entry.name, out float askedAt) && Time.unscaledTime - askedAt < 2f)
                {
                    continue;
                }
                thumbAskedAt[entry.name] = Time.unscaledTime;
                byte[] request = SelriliaLibraryProtocol.EncodeThumbRequest(entry.name, entry.thumb);
                client.SendControl(VRTrackingPacket.PacketTypeThumbRequest, request, request.Length);
                sent++;
            }
        }

        /// <summary>
        /// Decodes a JPEG into a rounded card texture on the frame loop. An image twice as wide as
        /// tall is split into a square icon and a depth map. Replaced textures are destroyed, so a
        /// re-render does not keep the old one. A JPEG that fails to decode leaves everything as it
        /// was.
        /// </summary>
        private void StoreThumb(string name, uint version, byte[] jpeg)
        {
            // LoadImage resizes this 2 × 2 placeholder to the decoded image's size.
            var source = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (!source.LoadImage(jpeg))
            {
                Destroy(source);
                return;
            }
            int width = source.width;
            int height = source.height;
            var pixels = source.GetPixels32();
            Destroy(source);

            // A double-width image is the card icon + a depth map on its
            // right: split it for the portal material (white = near),
            // keeping the icon rows contiguous for the square card.
            if (thumbDepths.TryGetValue(name, out var old) && old.texture != null)
            {
                // The previous depth map is destroyed before anything new is stored.
                Destroy(old.texture);
            }
            // Dropped even when the new image has no depth, so a plain thumbnail turns a portal
            // icon back into an ordinary card.
            thumbDepths.Remove(name);
            // For example, a 512 × 256 image: the left 256 × 256 is the icon and the right half
            // the depth map.
            if (width == 2 * height)
            {
                int dim = height;
                var icon = new Color32[dim * dim];
                var depth = new byte[dim * dim];
                // The brightest depth starts at 1, so the reference value is at least 1/255 and
                // never zero.
                byte hi = 1;
                for (int y = 0; y < dim; y++)
                {
                    // Copies the left half row by row. Rows lie width apart in the source and dim
                    // apart in the icon.
                    Array.Copy(pixels, y * width, icon, y * dim, dim);
                    for (int x = 0; x < dim; x++)
                    {
                        // Depth is read from the green channel of the right half.
                        byte b = pixels[y * width + dim + x].g;
                        depth[y * dim + x] = b;
                        if (b > hi)
                        {
                            hi = b;
                        }
                    }
                }
                // Single channel, linear (no sRGB conversion), no mipmaps. Apply with
                // makeNoLongerReadable frees the CPU-side copy after upload.
                var map = new Texture2D(dim, dim, TextureFormat.R8, false, true);
                map.name = "SelriliaThumbDepth " + name;
                map.wrapMode = TextureWrapMode.Clamp;
                map.LoadRawTextureData(depth);
                map.Apply(false, true);
                thumbDepths[name] = (map, hi / 255f);
                pixels = icon;
                width = dim;
            }
            // For split images width now equals height. An ordinary thumbnail keeps its own
            // aspect.
            var card = RoundedIcon(width, height, pixels, "SelriliaThumb " + name);
            if (thumbs.TryGetValue(name, out var had) && had.texture != null)
            {
                Destroy(had.texture);
            }
            thumbs[name] = (version, card);
        }

        /// <summary>
        /// Builds an RGBA texture with rounded, anti-aliased corners whose radius is 22% of the
        /// shorter side (28.16 px for 128). Given pixels, it keeps their colours; given null, it
        /// fills a vertical gradient from bottom at row 0 to top at the last row. Alpha falls from
        /// 1 to 0 over about one pixel across each corner arc; elsewhere pixels stay opaque.
        /// </summary>
        private static Texture2D RoundedIcon(int w, int h, Color32[] pixels, string name, Color top = default, Color bottom = default)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            var result = new Color32[w * h];
            float radius = Mathf.Min(w, h) * 0.22f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // pixels must hold w × h colours in Texture2D order, bottom row first.
                    Color32 c = pixels != null ? pixels[y * w + x] : (Color32)Color.Lerp(bottom, top, y / (float)(h - 1));
                    // dx and dy measure how far the pixel centre lies beyond the corner inset.
                    // Both are zero away from the corners, so alpha clamps to 1 there.
                    float dx = Mathf.Max(0, Mathf.Max(radius - (x + 0.5f), x + 0.5f - (w - radius)));
                    float dy = Mathf.Max(0, Mathf.Max(radius - (y + 0.5f), y + 0.5f - (h - radius)));
                    float alpha = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    c.a = (byte)(alpha * 255);
                    result[y * w + x] = c;
                }
            }
            texture.SetPixels32(result);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Returns the cached initials icon for a name, or builds a 128 × 128 gradient card and
        /// caches it.
        /// </summary>
        private Texture2D GeneratedIcon(string name)
        {
            if (generatedIcons.TryGetValue(name, out var cached))
            {
                return cached;
            }
            int hash = 0;
            foreach (char c in name)
            {
                // Wraps on overflow (unchecked int arithmetic). For "ab": 97 × 31 + 98 = 3105, and
                // 3105 % 6 = 3 picks the fourth colour pair.
                hash = hash * 31 + c;
            }
            // The remainder can be negative for a negative hash; Abs maps it back into the
            // palette's range.
            var (top, bottom) = Palette[Mathf.Abs(hash % Palette.Length)];
            var texture = RoundedIcon(128, 128, null, "SelriliaIcon " + name, top, bottom);
            generatedIcons[name] = texture;
            return texture;
        }

        /// <summary>
        /// The one place that opens or closes the panel. Opening builds the UI on first use, fades
        /// any portal entry, places the panel in front of the head, asks for a listing at once and
        /// clears hover. client.SuppressSticks mirrors the open state.
        /// </summary>
        private void SetOpen(bool value)
        {
            open = value;
            Debug.Log("[SelriliaLibraryMenu] " + (open ? $"open ({view})" : "closed"));
            if (client != null)
            {
                client.SuppressSticks = open;
            }
            if (open)
            {
                if (canvas == null)
                {
                    Build();
                }
                if (portalEntry != null)
                {
                    portalEntry.Fade();
                }
                PlaceInFront();
                nextRequest = 0;
                hovered = null;
                // A trigger still held from before doesn't count as a press.
                wasLeftTrigger = wasRightTrigger = true;
            }
            // Closing keeps every built object and only hides the canvas, cameras and overlay.
            if (canvas != null)
            {
                canvas.gameObject.SetActive(open);
            }
            if (uiCamera != null)
            {
                uiCamera.enabled = open;
            }
            if (uiCameraRight != null)
            {
                uiCameraRight.enabled = open;
            }
            if (overlay != null)
            {
                overlay.gameObject.SetActive(open);
            }
            if (!open)
            {
                ShowLaser(false);
            }
        }

        // The panel sits in front of whichever way you are looking — set
        // at open only, so it never chases you.
        private void PlaceInFront()
        {
            // Takes the main camera as the head on first use. Without one, nothing is placed.
            if (head == null && Camera.main != null)
            {
                head = Camera.main.transform;
            }
            if (head == null)
            {
                return;
            }
            // The gaze is flattened to horizontal. Looking almost straight up or down (squared
            // length under 1e-4) falls back to world forward.
            Vector3 ahead = head.forward;
            ahead.y = 0;
            if (ahead.sqrMagnitude < 1e-4f)
            {
                ahead = Vector3.forward;
            }
            ahead.Normalize();
            // 1.4 m ahead and 8 cm below eye height, facing along the flattened gaze.
            Vector3 worldPosition = head.position + ahead * Distance + Vector3.down * 0.08f;
            Quaternion worldRotation = Quaternion.LookRotation(ahead, Vector3.up);
            // Stored in the head's parent space, so PlaceLayer can reapply it every frame.
            placedPosition = head.parent != null ? head.parent.InverseTransformPoint(worldPosition) : worldPosition;
            placedRotation = head.parent != null ? Quaternion.Inverse(head.parent.rotation) * worldRotation : worldRotation;

            if (useLayer)
            {
                PlaceLayer();
            }
            else
            {
                // Eye-buffer path: the canvas itself joins the tracking space at the placed pose.
                var transform = canvas.transform;
                transform.SetParent(head.parent, false);
                transform.localPosition = placedPosition;
                transform.localRotation = placedRotation;
            }

            if (laser != null)
            {
                // The laser joins the same space; its two positions are set in world space anyway.
                laser.transform.SetParent(head.parent, false);
            }
        }

        // Feeds the portal material the per-eye view of the panel and the
        // canvas-to-panel conversion.
        private void UpdatePortalView()
        {
            // Uses the quad when it exists, else the canvas. Before Build, nothing is set.
            var frame = panel != null ? panel : canvas != null ? canvas.transform : null;
            if (frame == null || head == null)
            {
                return;
            }
            // Per eye: each one's own view, about 6.4 cm apart.
            portalViewLeft = PortalView(frame, head.position - head.right * 0.032f);
            // Both eye positions are approximated from the head pose. Each result reaches its own
            // UI camera through SetPortalEye.
            portalViewRight = PortalView(frame, head.position + head.right * 0.032f);
            // Without a right-eye camera there is no per-eye callback:
            // use the head's own view.
            if (uiCameraRight == null)
            {
                Shader.SetGlobalVector(PortalViewId, PortalView(frame, head.position));
            }

            // The portal material works in the panel's design space.
            Shader.SetGlobalMatrix(CanvasToPanelId,
                Matrix4x4.Scale(Vector3.one * (1f / 1000f)) * canvas.transform.worldToLocalMatrix);
        }

        // The eye's offset across the panel and its distance from the
        // panel along its normal.
        private static Vector4 PortalView(Transform frame, Vector3 eye)
        {
            // Example: an eye 0.1 m right of and 0.5 m in front of the frame gives (0.1, 0, 0.5).
            // The distance is absolute, so either side of the plane works, and it is never below
            // 0.2 m.
            Vector3 offset = eye - frame.position;
            float dist = Mathf.Max(0.2f, Mathf.Abs(Vector3.Dot(offset, frame.forward)));
            return new Vector4(Vector3.Dot(offset, frame.right), Vector3.Dot(offset, frame.up), dist, 0);
        }

        private void PlaceLayer()
        {
            // The quad exists only on the compositor-layer path.
            if (panel == null)
            {
                return;
            }
            // Re-parent on a tracking-space change so the panel keeps its
            // place.
            if (head != null && panel.parent != head.parent)
            {
                panel.SetParent(head.parent, false);
            }
            panel.localPosition = placedPosition;
            panel.localRotation = placedRotation;
            // The panel is 1.5:1.
            panel.localScale = new Vector3(1.5000001f, 1f, 1f);
        }

        /// <summary>
        /// Creates the whole UI once: the canvas, header labels, the three views, dock buttons,
        /// page dots, the pairing and address cards, the cursor and the laser. It then tries the
        /// compositor layer. Later children draw over earlier ones, so the cards and the cursor sit
        /// above the views.
        /// </summary>
        private void Build()
        {
            // Unity's built-in legacy font, shared by every label.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            rounded = RoundedSprite();

            // Logical design space: 1500 x 1000 on a world-space canvas at
            // 1 mm per unit.
            var canvasObject = new GameObject("SplataraHome", typeof(RectTransform));
            canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;
            var rect = (RectTransform)canvasObject.transform;
            rect.sizeDelta = new Vector2(CanvasWidth, CanvasHeight);
            // 1500 × 1000 units at 0.001 gives a panel of 1.5 m by 1 m.
            rect.localScale = Vector3.one * 0.001f;

            clockText = MakeLabel(canvasObject.transform, font, "Clock", new Vector2(0, 465), 400, 34, TextAnchor.MiddleCenter, Color.white);
            statusText = MakeLabel(canvasObject.transform, font, "Status", new Vector2(0, 420), 1200, 22, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.6f));
            messageText = MakeLabel(canvasObject.transform, font, "Message", new Vector2(0, 60), 1100, 34, TextAnchor.MiddleCenter, Color.white);

            BuildLibrary(canvasObject.transform);
            BuildServers(canvasObject.transform);
            BuildPortal(canvasObject.transform);

            MakeRounded(canvasObject.transform, "Dock", new Vector2(0, DockY), new Vector2(1240, 96), Glass, 48);
            // Dock buttons run left to right from x = −590. Library is centred at −515, Servers at
            // −353 and Portal at −196. After the extra 14-unit gap, Unload all sits at −15, and
            // the row ends at 502, inside the 1240-wide dock spanning −620 to 620.
            float x = -590f;
            libraryButton = AddButton(canvasObject.transform, "Library", ref x, 150, () => SetView(View.Library));
            serversButton = AddButton(canvasObject.transform, "Servers", ref x, 150, () => SetView(View.Servers));
            portalButton = AddButton(canvasObject.transform, "Portal", ref x, 140, () => SetView(View.Portal));
            x += 14;
            unloadButton = AddButton(canvasObject.transform, "Unload all", ref x, 170, UnloadAll);
            occlusionButton = AddButton(canvasObject.transform, "Occlusion", ref x, 168, () => SelriliaQuestScene.OcclusionEnabled = !SelriliaQuestScene.OcclusionEnabled);
            // Page may step outside its range here; Update clamps it on the next frame, and the
            // enabled flags keep these from firing at the ends.
            prevButton = AddButton(canvasObject.transform, "<", ref x, 76, () => page--);
            nextButton = AddButton(canvasObject.transform, ">", ref x, 76, () => page++);
            AddButton(canvasObject.transform, "×", ref x, 76, () => SetOpen(false));
            // Eight dots. DrawLibrary positions them and shows one per page.
            for (int i = 0; i < 8; i++)
            {
                pageDots.Add(MakeRounded(libraryView.transform, $"Page{i}", Vector2.zero, new Vector2(14, 14), Color.white, 7));
            }
            BuildPairingCard(canvasObject.transform);
            BuildAddressCard(canvasObject.transform);

            // Created after everything else, so it draws above all of it.
            cursor = MakeRounded(canvasObject.transform, "Cursor", Vector2.zero, new Vector2(22, 22), Color.white, 11);
            cursor.gameObject.SetActive(false);
            SelriliaQuestUI.DrawOnTop(canvasObject);

            var laserObject = new GameObject("SplataraLaser");
            laser = laserObject.AddComponent<LineRenderer>();
            laser.useWorldSpace = true;
            laser.positionCount = 2;
            // A tapering beam, 4 mm at the hand and 1.5 mm at the far end, fading from 0.9 to 0.15
            // alpha.
            laser.startWidth = 0.004f;
            laser.endWidth = 0.0015f;
            laser.numCapVertices = 4;
            laser.sharedMaterial = SelriliaQuestUI.OnTopMaterial();
            laser.startColor = new Color(1, 1, 1, 0.9f);
            laser.endColor = new Color(1, 1, 1, 0.15f);
            laser.enabled = false;

            // A failing compositor layer must not take the panel down with
            // it: on failure the panel is drawn in the eye buffer.
            if (useLayer && !BuildLayer(canvasObject))
            {
                // From here on every path uses the canvas transform as the surface.
                useLayer = false;
                Debug.LogWarning("[SelriliaLibraryMenu] no compositor layer: the panel is drawn in the eye buffer");
            }
        }

        private void BuildLibrary(Transform parent)
        {
            libraryView = MakeGroup(parent, "Library");

            // Slots fill row by row. Slot 5 is column 1, row 1, at (−150, 30).
            for (int i = 0; i < PerPage; i++)
            {
                int col = i % Columns;
                int row = i / Columns;
                var tileObject = new GameObject($"Tile{i}", typeof(RectTransform));
                tileObject.transform.SetParent(libraryView.transform, false);
                var tileRect = (RectTransform)tileObject.transform;
                tileRect.anchoredPosition = new Vector2((col - (Columns - 1) / 2f) * CellX, FirstRowY - row * CellY);
                tileRect.sizeDelta = new Vector2(IconSize, IconSize);

                var tile = new Tile { root = tileRect };
                // The halo is 16 units larger than the icon, so an 8-unit ring shows around it
                // when hovered or loaded.
                tile.halo = MakeRounded(tileObject.transform, "Halo", Vector2.zero, new Vector2(206, 206), new Color(1, 1, 1, 0.85f), 48);

                var iconObject = new GameObject("Icon", typeof(RectTransform));
                iconObject.transform.SetParent(tileObject.transform, false);
                ((RectTransform)iconObject.transform).sizeDelta = new Vector2(IconSize, IconSize);
                tile.icon = iconObject.AddComponent<RawImage>();
                // Hit-testing is done by HitTest on rects, not by Unity's UI raycaster, so
                // graphics here turn raycasting off.
                tile.icon.raycastTarget = false;

                tile.initials = MakeLabel(tileObject.transform, font, "Initials", Vector2.zero, IconSize, 64, TextAnchor.MiddleCenter, Color.white);
                tile.initials.fontStyle = FontStyle.Bold;
                tile.label = MakeLabel(tileObject.transform, font, "Label", new Vector2(0, -125), 280, 26, TextAnchor.MiddleCenter, Color.white);
                tile.state = MakeLabel(tileObject.transform, font, "State", new Vector2(0, -157), 280, 21, TextAnchor.MiddleCenter, Color.white);

                tiles.Add(tile);
            }
        }

        private void BuildServers(Transform parent)
        {
            serversView = MakeGroup(parent, "Servers");
            serversTitle = MakeLabel(serversView.transform, font, "Title", new Vector2(0, 330), 1000, 30, TextAnchor.MiddleCenter, Color.white);
            serversTitle.fontStyle = FontStyle.Bold;

            for (int i = 0; i < ServerRows; i++)
            {
                // Rows step down 108 units from y = 230: 230, 122, 14, −94 and −202.
                float y = 230 - i * 108;
                var row = new ServerRow();
                row.background = MakeRounded(serversView.transform, $"Server{i}", new Vector2(0, y), new Vector2(980, 92), Glass, 24);
                row.name = MakeLabel(row.background.transform, font, "Name", new Vector2(-170, 13), 560, 28, TextAnchor.MiddleLeft, Color.white);
                row.name.fontStyle = FontStyle.Bold;
                row.address = MakeLabel(row.background.transform, font, "Address", new Vector2(-170, -20), 560, 20, TextAnchor.MiddleLeft,
                    new Color(1, 1, 1, 0.55f));
                row.pill = MakeRounded(row.background.transform, "Pill", new Vector2(250, 0), new Vector2(IconSize, 50), Blue, 25);
                row.state = MakeLabel(row.pill.transform, font, "State", Vector2.zero, IconSize, 22, TextAnchor.MiddleCenter, Color.white);
                row.state.fontStyle = FontStyle.Bold;
                // The badge keeps a link back to its row, so a hit on it can name the row's id.
                row.forget = new RowForget { row = row };
                row.forget.background = MakeRounded(row.background.transform, "Forget", new Vector2(415, 0), new Vector2(120, 50),
                    Color.clear, 25);
                row.forget.label = MakeLabel(row.forget.background.transform, font, "Label", Vector2.zero, 120, 20, TextAnchor.MiddleCenter, Color.white);
                serverRows.Add(row);
            }

            // Starts at −170 so AddButton, which adds half the width, centres the 340-wide button
            // at x = 0, y = −320.
            float x = -340 / 2f;
            addAddressButton = AddButton(serversView.transform, "Add by address", ref x, 340, OpenAddressCard, -320);
        }

        private void BuildAddressCard(Transform parent)
        {
            addressCard = MakeGroup(parent, "Address");
            MakeRounded(addressCard.transform, "Dim", Vector2.zero, new Vector2(CanvasWidth, CanvasHeight), new Color(0, 0, 0, 0.35f), 60);
            MakeRounded(addressCard.transform, "Card", new Vector2(0, 10), new Vector2(760, 900), new Color(0.13f, 0.13f, 0.15f, 0.96f), 40);
            var title = MakeLabel(addressCard.transform, font, "Title", new Vector2(0, 410), 700, 30, TextAnchor.MiddleCenter, Color.white);
            title.fontStyle = FontStyle.Bold;
            title.text = "Add a PC by its address";
            MakeRounded(addressCard.transform, "Field", new Vector2(0, 330), new Vector2(560, 76), new Color(1, 1, 1, 0.1f), 20);
            addressText = MakeLabel(addressCard.transform, font, "Text", new Vector2(0, 330), 540, 40, TextAnchor.MiddleCenter, Color.white);
            addressHint = MakeLabel(addressCard.transform, font, "Hint", new Vector2(0, 262), 680, 21, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.6f));
            addressHint.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Phone-style keypad, three keys per row. Key i has its left edge at −270 + (i % 3) ×
            // 186 and its centre y at 170 − (i / 3) × 96; "0" (i = 10) is centred at (0, −118).
            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0", "Del" };
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                float x = -270 + (i % 3) * 186;
                float y = 170 - (i / 3) * 96;
                // key is declared inside the loop, so each lambda types its own key. x is a
                // per-iteration local, so AddButton's advance is discarded.
                var button = AddButton(addressCard.transform, key, ref x, 168, () => TypeKey(key), y);
                addressButtons.Add(button);
            }
            // Cancel and Add share one row, centred at −141 and 129.
            float bx = -270;
            addressButtons.Add(AddButton(addressCard.transform, "Cancel", ref bx, 258, CloseAddressCard, -300));
            addressAdd = AddButton(addressCard.transform, "Add", ref bx, 258, SubmitAddress, -300, Blue);
            addressButtons.Add(addressAdd);
            // Hidden until OpenAddressCard shows it.
            addressCard.SetActive(false);
        }

        /// <summary>
        /// The keypad, Cancel and Add buttons. HitTest consults only these while the card is open,
        /// and DrawAddressCard colours them.
        /// </summary>
        private readonly List<Button> addressButtons = new List<Button>();
        private string typedAddress = "";

        private void OpenAddressCard()
        {
            typedAddress = "";
            addressError = null;
            addressCard.SetActive(true);
            hovered = null;
        }

        private void CloseAddressCard()
        {
            addressCard.SetActive(false);
            hovered = null;
        }

        private void TypeKey(string key)
        {
            // Any key clears a shown error.
            addressError = null;
            if (key == "Del")
            {
                if (typedAddress.Length > 0)
                {
                    typedAddress = typedAddress.Substring(0, typedAddress.Length - 1);
                }
                return;
            }
            // At most 15 characters, the length of 255.255.255.255.
            if (typedAddress.Length >= 15)
            {
                return;
            }
            typedAddress += key;
        }

        private static bool IsIPv4(string text)
        {
            var parts = text.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (var part in parts)
            {
                if (part.Length == 0 || part.Length > 3 || !int.TryParse(part, out int value) || value > 255)
                {
                    return false;
                }
            }
            return true;
        }

        private void SubmitAddress()
        {
            // The card stays open with the error when the text is not IPv4, there is no servers
            // component, or AddAddress returns false. The same message shows in all three cases.
            if (!IsIPv4(typedAddress) || servers == null || !servers.AddAddress(typedAddress))
            {
                addressError = "Four numbers from 0 to 255 separated by dots, e.g. 100.64.0.12";
                return;
            }
            CloseAddressCard();
        }

        private void DrawAddressCard()
        {
            if (!addressCard.activeSelf)
            {
                return;
            }
            // Empty input shows a dimmed placeholder through rich text.
            addressText.text = typedAddress.Length > 0 ? typedAddress : "<color=#FFFFFF55>100.x.y.z</color>";
            addressHint.text = addressError != null
                ? "<color=#FF453A>" + addressError + "</color>"
                : "The PC's address on your VPN (Tailscale: shown in the PC window, Headsets tab). Then pair it like a PC on this Wi-Fi.";
            foreach (var button in addressButtons)
            {
                bool hot = hovered == button;
                bool add = ReferenceEquals(button, addressAdd);
                button.background.color = add
                    ? (hot ? new Color(0.25f, 0.62f, 1f) : Blue)
                    : (hot ? new Color(1, 1, 1, 0.24f) : new Color(1, 1, 1, 0.1f));
                button.label.color = Color.white;
            }
        }

        // Forgetting is destructive on the PC: the first press arms,
        // the second (within 3 s) confirms.
        private string forgetArmed;
        /// <summary>
        /// Deadline for the confirming press. After it, a press arms the badge again instead of
        /// forgetting.
        /// </summary>
        private float forgetArmedUntil;

        private void Forget(string id)
        {
            if (id == null)
            {
                return;
            }
            // A different row, or an expired arm, only arms. For example, a press at t = 10 arms
            // until 13; a second press at 12 forgets, while one at 14 re-arms.
            if (forgetArmed != id || Time.unscaledTime > forgetArmedUntil)
            {
                forgetArmed = id;
                forgetArmedUntil = Time.unscaledTime + 3;
                return;
            }
            forgetArmed = null;
            servers?.Forget(id);
        }

        private void BuildPortal(Transform parent)
        {
            portalView = MakeGroup(parent, "Portal");
            MakeRounded(portalView.transform, "Card", new Vector2(0, 40), new Vector2(1000, 640), Glass, 40);
            portalTitle = MakeLabel(portalView.transform, font, "Title", new Vector2(0, 300), 900, 30, TextAnchor.MiddleCenter, Color.white);
            portalTitle.fontStyle = FontStyle.Bold;

            // Each x is the button's left edge, which AddButton turns into a centre. The buttons
            // send commands through the client and do nothing when it is null. The local portal
            // fields change only when TryGetPortalSettings reports new values.
            float x = -230;
            portalToggle = AddButton(portalView.transform, "Portal", ref x, 460, () => client?.SendPortalCommand(SelriliaPortalCommand.Enable, portalEnabled ? 0f : 1f), 200);
            x = -400;
            portalFront = AddButton(portalView.transform, "In front of me", ref x, 390, () => client?.SendPortalCommand(SelriliaPortalCommand.AtHand, 0f), 80);
            portalHand = AddButton(portalView.transform, "At my right hand (B)", ref x, 390, () => client?.SendPortalCommand(SelriliaPortalCommand.AtHand, 1f), 80);
            x = -240;
            // Distance steps are 0.25 m from the last reported value.
            portalNearer = AddButton(portalView.transform, "-", ref x, 100, () => client?.SendPortalCommand(SelriliaPortalCommand.Distance, portalDistance - 0.25f), -40);
            portalDistanceText = MakeLabel(portalView.transform, font, "Distance", new Vector2(0, -40), 260, 30, TextAnchor.MiddleCenter, Color.white);
            x = 140;
            portalFarther = AddButton(portalView.transform, "+", ref x, 100, () => client?.SendPortalCommand(SelriliaPortalCommand.Distance, portalDistance + 0.25f), -40);
            x = -160;
            portalPlace = AddButton(portalView.transform, "Place it now", ref x, 320, () => client?.SendPortalCommand(SelriliaPortalCommand.Place, 0f), -150);
            portalHint = MakeLabel(portalView.transform, font, "Hint", new Vector2(0, -235), 900, 22, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.6f));
            portalHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        private void DrawPortal()
        {
            // Refreshes the portal fields from the client on every frame the view shows. The
            // controls work only when the client has settings and this headset is the host.
            bool hasState = client != null && client.TryGetPortalSettings(out portalHost, out portalEnabled, out portalAtHand, out portalDistance);
            portalTitle.text = !hasState
                ? "Walk-in portal: waiting for the PC…"
                : portalHost
                    ? "Walk-in portal"
                    : "Walk-in portal: only the host (first headset) sets it";
            bool controls = hasState && portalHost;
            portalToggle.label.text = portalEnabled ? "Portal: on" : "Portal: off";
            portalToggle.selected = portalEnabled;
            portalFront.selected = !portalAtHand;
            portalHand.selected = portalAtHand;
            portalDistanceText.text = $"{portalDistance:F2} m in front";
            portalDistanceText.color = controls && !portalAtHand ? Color.white : new Color(1, 1, 1, 0.3f);
            portalToggle.enabled = portalFront.enabled = portalHand.enabled = portalPlace.enabled = controls;
            // Nearer is offered only above 0.5 m and Farther only below 4 m, and neither while the
            // portal is at the hand. At 0.75 m, Nearer sends 0.5 and then disables.
            portalNearer.enabled = controls && !portalAtHand && portalDistance > 0.501f;
            portalFarther.enabled = controls && !portalAtHand && portalDistance < 3.999f;
            portalHint.text = portalAtHand
                ? "Press B on the right controller: the portal stands where your hand is, facing you (and opens)."
                : "The scene shows only through the ring until each headset walks through; it closes once everyone is through.";
            // The shared message label is not used in this view.
            messageText.gameObject.SetActive(false);
        }

        private void BuildPairingCard(Transform parent)
        {
            pairingCard = MakeGroup(parent, "Pairing");
            MakeRounded(pairingCard.transform, "Dim", Vector2.zero, new Vector2(CanvasWidth, CanvasHeight),
                new Color(0, 0, 0, 0.35f), 60);
            MakeRounded(pairingCard.transform, "Card", new Vector2(0, 20), new Vector2(760, 480),
                new Color(0.13f, 0.13f, 0.15f, 0.96f), 40);
            pairingTitle = MakeLabel(pairingCard.transform, font, "Title", new Vector2(0, 190), 700, 30, TextAnchor.MiddleCenter, Color.white);
            pairingTitle.fontStyle = FontStyle.Bold;
            pairingCode = MakeLabel(pairingCard.transform, font, "Code", new Vector2(0, 70), 700, 88, TextAnchor.MiddleCenter, Color.white);
            pairingCode.fontStyle = FontStyle.Bold;
            pairingHint = MakeLabel(pairingCard.transform, font, "Hint", new Vector2(0, -40), 680, 24, TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.65f));
            pairingHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            float x = -220 / 2f;
            // Cancel and OK share this button. DrawPairing relabels it, and it always calls
            // Dismiss.
            pairingButton = AddButton(pairingCard.transform, "Cancel", ref x, 220, () => servers?.Dismiss(), -140, Blue);
            pairingCard.SetActive(false);
        }

        // Compositor layer: the canvas renders into textures (one per
        // eye) that a quad overlay shows on top of the eye buffer.
        // Returns false — and Build falls back to the eye buffer — when
        // any of it fails.
        private bool BuildLayer(GameObject canvasRoot)
        {
            // Any exception while setting up the layer is caught and logged, and false is
            // returned.
            try
            {
                SetLayer(canvasRoot.transform, UiLayer);
                canvasRoot.transform.SetParent(null, false);
                // Rendered for a camera, never displayed: park it far away.
                canvasRoot.transform.SetPositionAndRotation(
                    new Vector3(0, -500, 0), Quaternion.identity);
                // Only the UI cameras see the panel's layer.
                foreach (var other in Camera.allCameras)
                {
                    // Camera.allCameras lists the enabled cameras in the scene right now; each one
                    // loses the UI layer bit.
                    other.cullingMask &= ~(1 << UiLayer);
                }

                // 1500 × 1200 / 1000 = 1800 and 1000 × 1200 / 1000 = 1200, so the texture is 1800
                // × 1200, or 1.2 pixels per design unit.
                int width = Mathf.RoundToInt(CanvasWidth * TexturePixelsPerMeter / 1000f);
                int height = Mathf.RoundToInt(CanvasHeight * TexturePixelsPerMeter / 1000f);
                uiTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "SplataraHomeLayer",
                    antiAliasing = 1,
                    useMipMap = false,
                };
                uiTexture.Create();

                var cameraObject = new GameObject("SplataraHomeCamera");
                // One metre behind the canvas, looking along +z at it. The near plane (0.1) and
                // far plane (2) bracket the canvas plane.
                cameraObject.transform.SetPositionAndRotation(
                    canvasRoot.transform.position + Vector3.back * 1f,
                    Quaternion.identity);
                uiCamera = cameraObject.AddComponent<Camera>();
                uiCamera.orthographic = true;
                // An orthographic half-height of 0.5 frames 1 m vertically. The texture's 1.5
                // aspect makes the view 1.5 m wide, exactly the 1.5 m × 1 m canvas.
                uiCamera.orthographicSize = 0.5f;
                uiCamera.nearClipPlane = 0.1f;
                uiCamera.farClipPlane = 2f;
                // Clears to transparent, so only the UI is opaque in the overlay.
                uiCamera.clearFlags = CameraClearFlags.SolidColor;
                uiCamera.backgroundColor = new Color(0, 0, 0, 0);
                uiCamera.cullingMask = 1 << UiLayer;
                uiCamera.stereoTargetEye = StereoTargetEyeMask.None;
                uiCamera.allowHDR = false;
                uiCamera.allowMSAA = false;
                uiCamera.targetTexture = uiTexture;
                // Enabled only while the panel is open, by SetOpen.
                uiCamera.enabled = false;

                // The quad the compositor draws over the eye buffer.
                var quadObject = new GameObject("SplataraHomeQuad");
                // Inactive until SetOpen shows it. PlaceLayer gives it its pose and 1.5:1 scale.
                quadObject.SetActive(false);
                panel = quadObject.transform;
                overlay = quadObject.AddComponent<OVROverlay>();
                overlay.currentOverlayType = OVROverlay.OverlayType.Overlay;
                overlay.currentOverlayShape = OVROverlay.OverlayShape.Quad;
                overlay.isDynamic = true;
                overlay.noDepthBufferTesting = true;
                overlay.isAlphaPremultiplied = true;

                // Stereo: a copy of the camera renders the right eye.
                uiTextureRight = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "SplataraHomeLayerRight",
                    antiAliasing = 1,
                    useMipMap = false,
                };
                uiTextureRight.Create();
                // Instantiate copies the configured camera. Only the target texture differs; the
                // per-eye difference comes from the portal vector that SetPortalEye sets before
                // each render.
                var rightCameraObject = Instantiate(cameraObject);
                rightCameraObject.name = "SplataraHomeCameraRight";
                uiCameraRight = rightCameraObject.GetComponent<Camera>();
                uiCameraRight.targetTexture = uiTextureRight;
                uiCameraRight.enabled = false;
                RenderPipelineManager.beginCameraRendering += SetPortalEye;
                // Left texture first, then right, for the stereo overlay.
                overlay.textures = new Texture[] { uiTexture, uiTextureRight };
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[SelriliaLibraryMenu] compositor layer failed: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Recursive, so the canvas and every child built so far land on the UI layer.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t)
            {
                SetLayer(child, layer);
            }
        }

        /// <summary>
        /// Clears hover, so a highlight from the old view does not linger.
        /// </summary>
        private void SetView(View value)
        {
            view = value;
            hovered = null;
        }

        /// <summary>
        /// A full-canvas container centred on the canvas. Its children's anchoredPositions are
        /// therefore design-space positions that HitTest can compare directly.
        /// </summary>
        private GameObject MakeGroup(Transform parent, string name)
        {
            var group = new GameObject(name, typeof(RectTransform));
            group.transform.SetParent(parent, false);
            ((RectTransform)group.transform).sizeDelta = new Vector2(CanvasWidth, CanvasHeight);
            return group;
        }

        /// <summary>
        /// Adds a 64-unit-tall rounded button centred at x + width / 2, then advances x by width +
        /// 12 for the next one. Single-character labels get a larger font, 34 instead of 24. The
        /// default fill is transparent black; the draw methods set the real colour every frame.
        /// </summary>
        private Button AddButton(Transform parent, string text, ref float x, float width, Action action,
                                 float y = DockY, Color fill = default)
        {
            var button = new Button { action = action };
            button.background = MakeRounded(parent, "Button " + text, new Vector2(x + width / 2, y), new Vector2(width, 64), fill, 32);
            button.label = MakeLabel(button.background.transform, font, "Label", Vector2.zero, width,
                text.Length <= 1 ? 34 : 24, TextAnchor.MiddleCenter, Color.white);
            button.label.text = text;
            button.label.fontStyle = FontStyle.Bold;
            x += width + 12;
            buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Rebuilds every visible text and colour from this frame's snapshot: the header, the
        /// active view, the cards, and the dock states and colours.
        /// </summary>
        private void Redraw(List<SelriliaLibraryProtocol.Entry> entries, string status, bool received, bool connected, int pages)
        {
            clockText.text = DateTime.Now.ToString("HH:mm");
            string server = SelriliaQuestProvisioning.PairedServerName;
            // Four cases: not connected (with or without a paired name), server full, or the
            // listing status. Before the first listing arrives, the status reads "reading the
            // library…".
            statusText.text = !connected
                ? (server.Length > 0 ? "Connecting to " + server + "…" : "Not paired with a PC")
                : (client.ServerFull ? (server.Length > 0 ? server : "This PC") + " is full: every headset slot is in use (PC window, Headsets)" :
                (server.Length > 0 ? server : "PC") + "  •  " + (received ? status : "reading the library…"));
            statusText.text += "  •  " + SelriliaBuildInfo.Short; // build tag

            libraryView.SetActive(view == View.Library);
            serversView.SetActive(view == View.Servers);
            portalView.SetActive(view == View.Portal);

            if (view == View.Library)
            {
                DrawLibrary(entries, received, connected, server, pages);
            }
            else if (view == View.Servers)
            {
                DrawServers();
            }
            else
            {
                DrawPortal();
            }

            DrawPairing();
            // The address card belongs to the Servers view and closes when the view changes.
            if (view != View.Servers && addressCard.activeSelf)
            {
                CloseAddressCard();
            }
            DrawAddressCard();

            prevButton.enabled = view == View.Library && page > 0;
            nextButton.enabled = view == View.Library && page < pages - 1;
            // Enabled while anything is Loaded or Loading according to the server listing.
            unloadButton.enabled = AnyLoaded(entries) || entries.Exists(e => e.state == SelriliaLibraryProtocol.EntryState.Loading);
            libraryButton.selected = view == View.Library;
            serversButton.selected = view == View.Servers;
            portalButton.selected = view == View.Portal;
            // Reads as selected only when occlusion is both on and supported.
            occlusionButton.selected = SelriliaQuestScene.OcclusionEnabled && SelriliaQuestScene.OcclusionSupported;
            occlusionButton.enabled = SelriliaQuestScene.OcclusionSupported;

            foreach (var button in buttons)
            {
                // The pairing, add-address and keypad buttons have their
                // own colouring.
                if (ReferenceEquals(button, pairingButton) || ReferenceEquals(button, addAddressButton) || addressButtons.Contains(button))
                {
                    continue;
                }
                // Disabled buttons never show hover, and selected wins over hover.
                bool hot = hovered == button && button.enabled;
                button.background.color = button.selected ? new Color(1, 1, 1, 0.2f)
                                         : hot ? new Color(1, 1, 1, 0.14f)
                                         : Color.clear;
                button.label.color = button.enabled ? Color.white : new Color(1, 1, 1, 0.3f);
            }
        }

        private void DrawLibrary(List<SelriliaLibraryProtocol.Entry> entries, bool received, bool connected,
                                 string server, int pages)
        {
            // Chooses the centre message: pairing hint, waiting, reading, or empty library. An
            // empty string hides the label.
            string message = !connected
                ? (server.Length > 0 ? "Waiting for the PC…" : "Pair a PC in Servers")
                : !received
                    ? "Reading the library…"
                    : entries.Count == 0
                        ? "No scenes yet: add .ply / .spz files to the PC's library folder"
                        : "";
            messageText.text = message;
            messageText.gameObject.SetActive(message.Length > 0);

            int start = page * PerPage;
            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                int index = start + i;
                // A slot shows only with a connected, received listing that reaches its index.
                // Hidden slots drop their name so HitTest skips them.
                bool active = connected && received && index < entries.Count;
                tile.root.gameObject.SetActive(active);
                if (!active)
                {
                    tile.name = null;
                    continue;
                }

                var entry = entries[index];
                tile.name = entry.name;
                bool art = thumbs.TryGetValue(entry.name, out var thumb) && thumb.texture != null;
                var shown = art ? thumb.texture : (Texture)GeneratedIcon(entry.name);
                // The icon texture is assigned only when it changes.
                if (tile.shown != shown)
                {
                    tile.shown = shown;
                    tile.icon.texture = shown;
                }
                tile.initials.gameObject.SetActive(!art);
                if (!art)
                {
                    tile.initials.text = Initials(entry.name);
                }
                tile.label.text = DisplayName(entry.name);

                var shownState = StateOf(entry);
                // Unloaded entries show their size, plus an LoD marker for .rad files; rich-text
                // colours mark the other states.
                tile.state.text = shownState switch
                {
                    SelriliaLibraryProtocol.EntryState.Loaded => "<color=#30D158>•</color> Playing",
                    SelriliaLibraryProtocol.EntryState.Loading => "<color=#FF9F0A>Loading…</color>",
                    SelriliaLibraryProtocol.EntryState.Failed => "<color=#FF453A>Failed</color>",
                    _ => "<color=#FFFFFF80>" + FormatSize(entry.sizeKB)
                         + (entry.name.EndsWith(".rad", StringComparison.OrdinalIgnoreCase) ? "  •  LoD" : "") + "</color>",
                };

                bool hot = hovered == tile;
                bool isActive = shownState == SelriliaLibraryProtocol.EntryState.Loaded;
                // Portal icon: a thumbnail with a depth map is drawn with
                // the portal shader, larger than the card.
                bool portalIcon = false;
                if (art && thumbDepths.TryGetValue(entry.name, out var depth))
                {
                    if (portalShader == null)
                    {
                        // Looked up on first need. When no such shader is found, tiles keep the
                        // plain card.
                        portalShader = Shader.Find("Selrilia/PortalIcon");
                    }
                    if (tile.portal == null && portalShader != null)
                    {
                        tile.portal = new Material(portalShader) { name = "SelriliaPortalIcon" };
                    }
                    if (tile.portal != null)
                    {
                        portalIcon = true;
                        tile.portal.SetTexture(DepthTexId, depth.texture);
                        tile.portal.SetFloat(DepthRefId, depth.refValue);
                        tile.portal.SetFloat(HoverId, hot ? 1 : 0);
                        tile.portal.SetFloat(LoadedId, isActive ? 1 : 0);
                        tile.portal.SetFloat(ScaleId, tile.root.localScale.x);
                        tile.portal.SetFloat(BoxSizeId, 0.19f);
                        tile.portal.SetFloat(PadId, CubePad);
                        if (tile.icon.material != tile.portal)
                        {
                            tile.icon.material = tile.portal;
                        }
                    }
                }
                else if (tile.icon.material != tile.icon.defaultMaterial)
                {
                    // Setting null restores the default UI material once a tile no longer has a
                    // depth map.
                    tile.icon.material = null;
                }
                // Portal icons are 2.2 times the card size, 418 units square.
                tile.icon.rectTransform.sizeDelta = Vector2.one * (portalIcon ? IconSize * 2.2f : IconSize);
                // Portal icons draw their own highlight, so no halo there.
                tile.halo.gameObject.SetActive(!portalIcon && (hot || isActive));
                // Hover goes white, not green: green reads as "loaded".
                tile.halo.color = hot ? new Color(1, 1, 1, 0.9f)
                                        : new Color(Green.r, Green.g, Green.b, 0.9f);
                float scale = hot ? 1.08f : 1f;
                // Eases 35% of the remaining way each frame. From 1 toward 1.08 the scale goes
                // 1.028, then 1.046, and so on; HitTest's hit box grows with it.
                tile.root.localScale = Vector3.Lerp(tile.root.localScale, Vector3.one * scale, 0.35f);
            }

            // Dots sit 26 units apart and centred. Three pages give x = −26, 0 and 26 at y = −377.
            float dotsWidth = (pages - 1) * 26;
            for (int i = 0; i < pageDots.Count; i++)
            {
                bool show = pages > 1 && i < pages;
                pageDots[i].gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }
                pageDots[i].rectTransform.anchoredPosition = new Vector2(-dotsWidth / 2 + i * 26, -377);
                pageDots[i].color = i == page ? Color.white : new Color(1, 1, 1, 0.35f);
            }
        }

        private void DrawServers()
        {
            // Binds up to five rows to discovered PCs in the order Servers() returns them; PCs
            // beyond the fifth get no row.
            var found = servers != null ? servers.Servers() : new List<SelriliaQuestServers.ServerView>();
            serversTitle.text = found.Count == 0 ? "Searching for PCs on this Wi-Fi…" : "PCs";
            messageText.text = found.Count == 0
                ? "Start Splatara Cloud Renderer on the PC, on the same network (or add a remote PC by its address)"
                : "";
            messageText.gameObject.SetActive(found.Count == 0);

            for (int i = 0; i < serverRows.Count; i++)
            {
                var row = serverRows[i];
                bool active = i < found.Count;
                row.background.gameObject.SetActive(active);
                if (!active)
                {
                    row.id = null;
                    continue;
                }
                var view = found[i];
                row.id = view.id;
                row.online = view.online;
                row.name.text = view.name;
                row.address.text = view.online
                    ? (view.remote ? view.address + "  ·  remote" : view.address)
                    : view.address + "  ·  remote, no answer (PC off or VPN down?)";
                // Label priority: Offline first, then Connected, then Connect for a paired PC,
                // else Pair.
                row.state.text = !view.online ? "Offline" : view.connected ? "Connected" : view.paired ? "Connect" : "Pair";
                row.pill.color = !view.online ? new Color(1, 1, 1, 0.12f)
                                 : view.connected ? new Color(Green.r, Green.g, Green.b, 0.9f)
                                 : Blue;
                // Hover is brightness, not colour: blue is the action hue.
                bool hot = hovered == row;
                row.background.color = hot && view.online ? new Color(0.22f, 0.22f, 0.26f, 0.9f) : Glass;
                // Only paired or remote PCs have anything to forget.
                bool forgettable = view.paired || view.remote;
                row.forget.background.gameObject.SetActive(forgettable);
                // The first press flips the badge to a warning; only the
                // second (armed) one forgets.
                bool confirming = forgetArmed == view.id && Time.unscaledTime <= forgetArmedUntil;
                row.forget.label.text = confirming ? "Sure?" : "Forget";
                bool hotForget = hovered == row.forget;
                row.forget.background.color = confirming ? new Color(1f, 0.27f, 0.23f, 0.9f)
                                              : hotForget ? new Color(1, 1, 1, 0.18f)
                                              : new Color(1, 1, 1, 0.06f);
            }

            bool hotAdd = hovered == addAddressButton;
            addAddressButton.background.color = hotAdd ? new Color(1, 1, 1, 0.24f) : new Color(1, 1, 1, 0.1f);
            addAddressButton.label.color = Color.white;
        }

        private void DrawPairing()
        {
            // The card shows while the pairing step is not None. Since HitTest treats it as modal,
            // it blocks the rest of the panel.
            var pairing = servers != null ? servers.Current : default;
            bool shown = pairing.step != SelriliaQuestServers.Step.None;
            pairingCard.SetActive(shown);
            if (!shown)
            {
                return;
            }
            pairingTitle.text = "Pairing with " + pairing.serverName;
            switch (pairing.step)
            {
                case SelriliaQuestServers.Step.Hello:
                case SelriliaQuestServers.Step.NonceQ:
                    pairingCode.text = "…";
                    pairingHint.text = "Contacting the PC…";
                    pairingButton.label.text = "Cancel";
                    break;
                case SelriliaQuestServers.Step.WaitUser:
                    pairingCode.text = SelriliaPairingProtocol.FormatCode(pairing.code);
                    pairingHint.text = "Accept on the PC if it shows the same code";
                    pairingButton.label.text = "Cancel";
                    break;
                case SelriliaQuestServers.Step.Done:
                    pairingCode.text = "<color=#30D158>Paired</color>";
                    pairingHint.text = "Connecting…";
                    pairingButton.label.text = "OK";
                    break;
                default:
                    pairingCode.text = "<color=#FF453A>Failed</color>";
                    pairingHint.text = pairing.failure ?? "";
                    pairingButton.label.text = "OK";
                    break;
            }
            // Cancel in the same blue as the Pair/Connect pills.
            bool hot = hovered == pairingButton;
            pairingButton.background.color = hot ? new Color(0.25f, 0.62f, 1f) : Blue;
        }

        /// <summary>
        /// Turns a library path into a short label. It strips the directory and extension, drops a
        /// trailing -lod, and turns underscores and dashes into spaces. Labels over 22 characters
        /// become 21 plus an ellipsis, so "scans/old_town-lod.rad" shows as "old town".
        /// </summary>
        private static string DisplayName(string name)
        {
            string display = name;
            int slash = display.LastIndexOf('/');
            if (slash >= 0)
            {
                display = display.Substring(slash + 1);
            }
            display = Path.ChangeExtension(display, null) ?? display;
            if (display.EndsWith("-lod", StringComparison.OrdinalIgnoreCase))
            {
                display = display.Substring(0, display.Length - 4);
            }
            display = display.Replace('_', ' ').Replace('-', ' ');
            return display.Length > 22 ? display.Substring(0, 21) + "…" : display;
        }

        /// <summary>
        /// Uses the first letters of the first two words, or the first two letters of a single
        /// word, uppercased. "old town" gives "OT", "garden" gives "GA", and a name with no words
        /// gives "?".
        /// </summary>
        private static string Initials(string name)
        {
            var words = DisplayName(name).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "?";
            }
            string Head(string word) => word.Substring(0, Math.Min(2, word.Length));
            string result = words.Length == 1 ? Head(words[0]) : $"{words[0][0]}{words[1][0]}";
            return result.ToUpperInvariant();
        }

        /// <summary>
        /// Sizes arrive in KB. Below 1024 × 1024 KB they show as whole MB (2048 gives "2 MB");
        /// above, as GB with one decimal (1572864 gives "1.5 GB").
        /// </summary>
        private static string FormatSize(uint kb)
        {
            if (kb < 1024 * 1024)
            {
                return $"{kb / 1024f:F0} MB";
            }
            return $"{kb / (1024f * 1024f):F1} GB";
        }

        /// <summary>
        /// A white 128-pixel sprite with 48-pixel rounded corners, sliced with 48-pixel borders so
        /// any size keeps round corners. Each image tints it with its own colour.
        /// </summary>
        private static Sprite RoundedSprite()
        {
            // Plenty of corner so the pills read as pills. Radius 48 of
            // 128.
            const int size = 128;
            const float radius = 48;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "SelriliaRoundedSprite",
                wrapMode = TextureWrapMode.Clamp,
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Max(0, Mathf.Max(radius - (x + 0.5f), x + 0.5f - (size - radius)));
                    float dy = Mathf.Max(0, Mathf.Max(radius - (y + 0.5f), y + 0.5f - (size - radius)));
                    float alpha = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect,
                new Vector4(radius, radius, radius, radius));
        }

        private Image MakeRounded(Transform parent, string name, Vector2 position, Vector2 size, Color color, float radius)
        {
            var image = MakeImage(parent, name, position, size, color);
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            // Scales the sliced corners to the requested radius. Radius 24 gives a multiplier of
            // 2, halving the drawn corner; radius 48 keeps it as is.
            image.pixelsPerUnitMultiplier = 48f / Mathf.Max(1, radius);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Creates a child image of the given size, centred at position in the parent's space.
        /// </summary>
        internal static Image MakeImage(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var rectTransform = (RectTransform)gameObject.transform;
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = size;
            var image = gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        internal static Text MakeLabel(Transform parent, Font font, string name, Vector2 position, float width, int fontSize, TextAnchor anchor, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var rectTransform = (RectTransform)gameObject.transform;
            rectTransform.anchoredPosition = position;
            // The box is 1.6 × the font size tall. Text overflows both ways instead of wrapping
            // unless a caller turns wrapping on, and rich text is on for the coloured status
            // strings.
            rectTransform.sizeDelta = new Vector2(width, fontSize * 1.6f);
            var label = gameObject.AddComponent<Text>();
            label.font = font;
            label.fontSize = fontSize;
            label.alignment = anchor;
            label.color = color;
            label.supportRichText = true;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// View objects for one grid slot, built once and rebound every frame. name holds the bound
        /// entry, or null when the slot is empty.
        /// </summary>
        private class Tile
        {
            public RectTransform root;
            public Image halo;
            public RawImage icon;
            // Portal-mode instance of the icon shader (thumbnail + its
            // depth map); the icon uses it while the card has both.
            public Material portal;
            public Text initials;
            public Text label;
            public Text state;
            public string name;
            // The texture the icon currently shows.
            public Texture shown;
        }

        /// <summary>
        /// A server list row. A null id marks an unused row, and online gates selection in Point.
        /// </summary>
        private class ServerRow
        {
            public Image background;
            public Image pill;
            public Text name;
            public Text address;
            public Text state;
            public string id;
            public bool online;
            public RowForget forget;
        }

        /// <summary>
        /// The Forget badge of one row, with a link back to that row so a hit can name its id.
        /// </summary>
        private class RowForget
        {
            public ServerRow row;
            public Image background;
            public Text label;
        }

        /// <summary>
        /// A drawn button handled entirely by this class. HitTest finds it by its background rect,
        /// Point runs action only when enabled, and Redraw or the card draw methods colour it.
        /// Inside this class it shadows UnityEngine.UI.Button.
        /// </summary>
        private class Button
        {
            public Image background;
            public Text label;
            public Action action;
            public bool selected;
            public bool enabled = true;
        }
    }
}
