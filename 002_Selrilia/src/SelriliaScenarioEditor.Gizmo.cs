/*
 * Handles the scenario viewport's pointer input. It draws the selected element's gizmo, hit-tests
 * handles and elements in panel pixels, and turns drags into transform edits or camera orbit, pan
 * and zoom. Pointer down captures the pointer, then either grabs a simulated character in play
 * mode or arms a gizmo drag through StartGizmo, which records the start values and pushes one undo
 * snapshot. Pointer move feeds DragGizmo, moves the grabbed character or moves the camera. Pointer
 * up clears the drag state and turns an unmoved left click into an element pick. DrawGizmo and
 * HitGizmo build handles from the same World, HandleSize and AxisDir geometry, so what is lit is
 * what can be grabbed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Scenario editor viewport: free camera plus move / rotate / scale gizmos,
/// element picking and dragging of simulated characters in play mode.
/// </summary>
public partial class SelriliaScenarioEditor : MonoBehaviour
{
    // ---------------------------------------------------- gizmo scene drawing

    void DrawGizmo(Painter2D painter, JObj e)
    {
        // w is the gizmo origin in world space, and s is the handle length HandleSize gives for
        // that point; every arrow, ring and square below scales with s.
        var w = World(ScenePosition(e));
        var s = HandleSize(w);
        // While a handle is dragged it stays highlighted even if the pointer slides off it,
        // because the dragged handle takes precedence over the hovered one.
        var h = dragHandle != Handle.None ? dragHandle : hover;

        switch (gizmoMode)
        {
            case GizmoMode.Move:
                foreach (var (hd, c) in new[] { (Handle.X, AxisX), (Handle.Y, AxisY), (Handle.Z, AxisZ) })
                {
                    var dir = AxisDir(hd, e); var end = w + dir * s;
                    var color = Lit(c, h == hd);
                    Stroke(painter, color, h == hd ? 4f : 3f, () => { painter.MoveTo(w); painter.LineTo(end); });
                    // side is perpendicular to both the axis and the line of sight to the arrow
                    // end, so the arrowhead triangle faces the camera. It is 0.14·s wide at its
                    // base, and its tip lies 0.22·s past the shaft end.
                    var side = Vector3.Cross(dir, (cam.transform.position - end).normalized).normalized * s * 0.07f;
                    // If any of the three head points fails to project, only the head is skipped;
                    // the shaft above is still stroked.
                    if (Project(end + dir * s * 0.22f, out var tip) && Project(end + side, out var l)
                        && Project(end - side, out var r))
                        FillPolygon(painter, color, new List<Vector2> { tip, l, r });
                }
                // The ground square is skipped when PlaneQuad returns null, and its fill alpha
                // doubles from 0.3 to 0.6 while it is the active handle.
                var quad = PlaneQuad(e, w, s);
                if (quad != null)
                {
                    var active = h == Handle.PlaneXZ;
                    FillPolygon(painter, new Color(1f, 0.84f, 0.2f, active ? 0.6f : 0.3f), quad);
                    Stroke(painter, new Color(1f, 0.84f, 0.2f, 0.9f), 1.5f, () =>
                    {
                        painter.MoveTo(quad[0]); painter.LineTo(quad[1]); painter.LineTo(quad[2]); painter.LineTo(quad[3]);
                        painter.ClosePath();
                    });
                }
                break;

            case GizmoMode.Rotate:
                var rings = new List<(Handle, Color)> { (Handle.RingY, AxisY) };
                // The yaw ring is always shown, but the X and Z rings appear only when HasTilt
                // holds. HitGizmo uses the same test, so hidden rings can never be picked.
                if (HasTilt(e)) { rings.Add((Handle.RingX, AxisX)); rings.Add((Handle.RingZ, AxisZ)); }
                foreach (var (hd, c) in rings)
                {
                    RingBasis(AxisDir(hd, e), out var u, out var v);
                    // Both here and in HitGizmo the ring is built from 72 points, so the drawn
                    // circle and the pickable one coincide.
                    var points = RingPoints(w, u, v, s, 72);
                    Stroke(painter, Lit(c, h == hd), h == hd ? 4f : 2.5f, () =>
                    {
                        painter.MoveTo(points[0]);
                        for (int i = 1; i < points.Count; i++) painter.LineTo(points[i]);
                    });
                }
                break;

            case GizmoMode.Scale:
                foreach (var (hd, c) in new[] { (Handle.X, AxisX), (Handle.Y, AxisY), (Handle.Z, AxisZ) })
                {
                    var end = w + AxisDir(hd, e) * s;
                    // Every scale part highlights on ScaleAll alone, because all of them start the
                    // same uniform scale drag.
                    Stroke(painter, Lit(c, h == Handle.ScaleAll), 3f, () => { painter.MoveTo(w); painter.LineTo(end); });
                    if (Project(end, out var box))
                        FillPolygon(painter, Lit(c, h == Handle.ScaleAll), Square(box, 6f));
                }
                if (Project(w, out var center))
                    FillPolygon(painter, Lit(new Color(0.9f, 0.9f, 0.95f), h == Handle.ScaleAll), Square(center, 8f));
                break;
        }
    }

    /// <summary>
    /// Four corners of an axis-aligned square with half-side r, listed in winding order so
    /// FillPolygon and InPolygon can use them directly.
    /// </summary>
    static List<Vector2> Square(Vector2 p, float r) => new()
    { p + new Vector2(-r, -r), p + new Vector2(r, -r), p + new Vector2(r, r), p + new Vector2(-r, r) };

    /// <summary>Projected ground-handle square beside the gizmo origin; null if a corner can't be projected.</summary>
    List<Vector2> PlaneQuad(JObj e, Vector3 w, float s)
    {
        var a = AxisDir(Handle.X, e) * s;
        var b = AxisDir(Handle.Z, e) * s;
        // The corners span 0.25 to 0.5 of the handle length along X and Z, which puts the square
        // between the two arrows away from the origin; with s = 2 it covers 0.5 to 1 unit on each
        // axis.
        var corners = new[] { w + a * 0.25f + b * 0.25f, w + a * 0.5f + b * 0.25f, w + a * 0.5f + b * 0.5f,
            w + a * 0.25f + b * 0.5f };
        var pts = new List<Vector2>();
        foreach (var c in corners)
        {
            // One failed corner returns null, so callers skip both drawing and picking instead of
            // using a partial shape.
            if (!Project(c, out var p)) return null;
            pts.Add(p);
        }
        return pts;
    }

    // ---- gizmo picking / dragging ----

    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var l2 = (b - a).sqrMagnitude;
        // t is the clamped projection of p onto ab, so points beyond an end measure to that
        // endpoint. For a = (0,0), b = (10,0), p = (15,3), t clamps to 1 and the distance is √34 ≈
        // 5.83. A near-zero-length segment falls back to a.
        var t = l2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, b - a) / l2) : 0f;
        return (a + (b - a) * t - p).magnitude;
    }

    /// <summary>Shortest pixel distance from p to any sub-segment of a screen polyline (NaN points break it).</summary>
    static float PolylineDistance(Vector2 p, List<Vector2> points)
    {
        // With fewer than two usable points this stays float.MaxValue, which no pick threshold
        // accepts.
        float best = float.MaxValue;
        for (int i = 1; i < points.Count; i++)
        {
            // Only the x component is tested for NaN.
            if (float.IsNaN(points[i - 1].x) || float.IsNaN(points[i].x)) continue;
            best = Mathf.Min(best, SegmentDistance(p, points[i - 1], points[i]));
        }
        return best;
    }

    static bool InPolygon(Vector2 p, List<Vector2> poly)
    {
        bool inside = false;
        // Even-odd test: for each edge (j,i), wrapping from the last point to the first, it flips
        // inside when the edge crosses the horizontal line through p to the right of p. The
        // division only runs when the two y values straddle p.y, so its denominator is never zero.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].y > p.y) != (poly[j].y > p.y)
                && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Nearest gizmo handle under the panel pointer — simply the active gizmo
    /// mode's handles (move arrows + ground square, rotation rings, or
    /// per-axis/global scale), nothing from another mode.
    /// </summary>
    Handle HitGizmo(Vector2 p)
    {
        var e = Element(selectedElement);
        // No handle is offered when nothing is selected, the editor is locked or there is no
        // camera.
        if (e == null || Locked || cam == null) return Handle.None;
        var w = World(ScenePosition(e));
        var s = HandleSize(w);
        switch (gizmoMode)
        {
            case GizmoMode.Move:
                var quad = PlaneQuad(e, w, s);
                // The ground square is tested before the arrows, so a pointer inside it always
                // takes the plane handle even when an arrow shaft is close.
                if (quad != null && InPolygon(p, quad)) return Handle.PlaneXZ;
                // The 9 px starting score is the pick radius. Each axis is tested over 0.12·s to
                // 1.22·s, which skips the crowded centre and reaches the arrowhead tip.
                var best = Handle.None; float bestScore = 9f;
                foreach (var hd in new[] { Handle.X, Handle.Y, Handle.Z })
                {
                    var dir = AxisDir(hd, e);
                    if (!Project(w + dir * s * 0.12f, out var a) || !Project(w + dir * s * 1.22f, out var b)) continue;
                    var d = SegmentDistance(p, a, b);
                    if (d < bestScore) { bestScore = d; best = hd; }
                }
                return best;

            case GizmoMode.Rotate:
                var rings = HasTilt(e) ? new[] { Handle.RingY, Handle.RingX, Handle.RingZ } : new[] { Handle.RingY };
                var rot = Handle.None; float rotBest = 9f;
                foreach (var hd in rings)
                {
                    RingBasis(AxisDir(hd, e), out var u, out var v);
                    // Rings use the same 9 px radius, measured to the 72-segment outline that
                    // DrawGizmo strokes.
                    var d = PolylineDistance(p, RingPoints(w, u, v, s, 72));
                    if (d < rotBest) { rotBest = d; rot = hd; }
                }
                return rot;

            default: // Scale
                // The centre within 14 px or any axis within 9 px returns ScaleAll; there is no
                // per-axis scale handle.
                if (Project(w, out var center) && (center - p).magnitude < 14f) return Handle.ScaleAll;
                foreach (var hd in new[] { Handle.X, Handle.Y, Handle.Z })
                    if (Project(w, out var a0) && Project(w + AxisDir(hd, e) * s, out var a1)
                        && SegmentDistance(p, a0, a1) < 9f)
                        return Handle.ScaleAll;
                return Handle.None;
        }
    }

    /// <summary>Param t minimizing distance between axis line o + t·d and the ray.</summary>
    static float AxisParam(Vector3 o, Vector3 d, Ray ray)
    {
        var w = o - ray.origin;
        // The 1 − b² denominator assumes d and the ray direction are unit vectors. Below 1e-4 the
        // axis is within about 0.6° of the view ray, and NaN marks that no stable parameter
        // exists.
        float b = Vector3.Dot(d, ray.direction), dd = 1f - b * b;
        if (Mathf.Abs(dd) < 1e-4f) return float.NaN;
        return (b * Vector3.Dot(ray.direction, w) - Vector3.Dot(d, w)) / dd;
    }

    static bool PlaneHit(Vector3 normal, Vector3 point, Ray ray, out Vector3 hit)
    {
        hit = default;
        // Plane.Raycast fails for parallel rays and for planes behind the origin, and hits farther
        // than 500 units are rejected so a grazing ray cannot throw the element far away.
        if (!new Plane(normal, point).Raycast(ray, out var t) || t > 500f) return false;
        hit = ray.GetPoint(t);
        return true;
    }

    /// <summary>Arm a gizmo drag on a touched handle.</summary>
    void StartGizmo(Handle h, Vector2 pointer)
    {
        var e = Element(selectedElement);
        // Every later drag step is measured from these start values rather than step by step, so
        // snapping and rounding never accumulate error.
        dragHandle = h; dragStartPointer = pointer;
        dragStartWorld = World(ScenePosition(e));
        var t = e.Obj("transform");
        var ray = PanelRay(pointer);
        switch (h)
        {
            case Handle.X: case Handle.Y: case Handle.Z:
                dragStartParam = AxisParam(dragStartWorld, AxisDir(h, e), ray);
                break;
            case Handle.PlaneXZ:
                PlaneHit(WorldDir(Vector3.up), dragStartWorld, ray, out dragStartHit);
                break;
            case Handle.RingY: case Handle.RingX: case Handle.RingZ:
                PlaneHit(AxisDir(h, e), dragStartWorld, ray, out dragStartHit);
                // The ring's start angle comes from the transform field that ring edits: pitch for
                // X, yaw for Y, roll for Z.
                dragStartAngle = h == Handle.RingX ? t.F("pitch") : h == Handle.RingY ? t.F("yaw") : t.F("roll");
                break;
            case Handle.ScaleAll:
                dragStartScale = t.F("scale", 1f);
                break;
        }
        // The snapshot is taken before any change, so one undo reverts the whole drag; redo is
        // cleared because a new edit starts a new branch.
        undo.Add(SelriliaScenarioSchema.Serialize(scenario));  // one step per drag
        redo.Clear();
        lastEdit = Time.unscaledTime;
    }

    /// <summary>Continue the armed gizmo drag, snapping when requested.</summary>
    void DragGizmo(Vector2 pointer, bool snap)
    {
        var e = Element(selectedElement);
        if (e == null) { dragHandle = Handle.None; return; }  // element deleted mid-drag
        var t = e.Obj("transform");
        var p = t.Obj("position");
        var ray = PanelRay(pointer);
        Vector3 world;
        switch (dragHandle)
        {
            case Handle.X: case Handle.Y: case Handle.Z:
                var d = AxisDir(dragHandle, e);
                var param = AxisParam(dragStartWorld, d, ray);
                // When either end is NaN because the axis lines up with the view, the element is
                // left where it is for this move.
                if (float.IsNaN(param) || float.IsNaN(dragStartParam)) return;
                var delta = param - dragStartParam;
                // Snapping works on the offset in quarter units: a delta of 0.6 becomes
                // round(2.4)·0.25 = 0.5.
                if (snap) delta = Mathf.Round(delta / 0.25f) * 0.25f;
                world = dragStartWorld + d * delta;
                break;

            case Handle.PlaneXZ:
                if (!PlaneHit(WorldDir(Vector3.up), dragStartWorld, ray, out var hit)) return;
                // The shift is measured from the point first grabbed, so that point stays under
                // the pointer; snapping rounds each component to 0.25.
                var shift = hit - dragStartHit;
                if (snap)
                    shift = new Vector3(Mathf.Round(shift.x / 0.25f) * 0.25f,
                                        Mathf.Round(shift.y / 0.25f) * 0.25f,
                                        Mathf.Round(shift.z / 0.25f) * 0.25f);
                world = dragStartWorld + shift;
                break;

            case Handle.RingY: case Handle.RingX: case Handle.RingZ:
                var axis = AxisDir(dragHandle, e);
                if (!PlaneHit(axis, dragStartWorld, ray, out var ringHit)) return;
                var angle = dragStartAngle
                          + Vector3.SignedAngle(dragStartHit - dragStartWorld, ringHit - dragStartWorld, axis);
                if (snap) angle = Mathf.Round(angle / 15f) * 15f;
                var key = dragHandle == Handle.RingY ? "yaw" : dragHandle == Handle.RingX ? "pitch" : "roll";
                // Yaw wraps to [0, 360) and pitch or roll to [-180, 180), each rounded to one
                // decimal: yaw −30 becomes 330, and roll 190 becomes −170.
                var value = Math.Round(key == "yaw" ? Mathf.Repeat(angle, 360f) : Mathf.Repeat(angle + 180f, 360f) - 180f, 1);
                ApplyDrag(() => t.Set(key, value));
                return;

            case Handle.ScaleAll:
                // Drag right / up to grow; snapping rounds to one decimal.
                var travel = pointer - dragStartPointer;
                // The growth is exponential in pixels, with panel y pointing down: a drag 100 px
                // to the right gives exp(0.6) ≈ 1.82 times the start scale. The result never goes
                // below 0.01 and keeps three decimals when not snapping.
                var scale = Math.Round(Math.Max(0.01,
                    dragStartScale * Mathf.Exp((travel.x - travel.y) * 0.006f)), snap ? 1 : 3);
                ApplyDrag(() => t.Set("scale", scale));
                return;

            default:
                return;
        }
        // Move handles work in world space, so the result goes back through SceneOf and ToLocal
        // before x, y and z are written.
        var scene = ToLocal(e, SceneOf(world));
        ApplyDrag(() => { p.Set("x", scene.x); p.Set("y", scene.y); p.Set("z", scene.z); });
    }

    /// <summary>Apply a drag change, note the edit time and refresh the inspector.</summary>
    void ApplyDrag(Action change)
    {
        change();
        lastEdit = Time.unscaledTime;
        // The player and the inspector refresh on every step; lists and the bottom panel wait for
        // pointer up.
        player.ScenarioEdited();
        dirtyInspector = true;
    }

    void OnPointerDown(PointerDownEvent ev)
    {
        viewport.Focus();
        var p = (Vector2)ev.localPosition;
        pointerButton = ev.button;
        pointerDown = pointerLast = p;
        pointerMoved = false;
        // The pointer is captured for any button, so moves keep arriving while the pointer is
        // outside the viewport. Non-left buttons then return at once and only drive the camera.
        PointerCaptureHelper.CapturePointer(viewport, ev.pointerId);
        if (ev.button != 0) return;

        // Play mode: grab a simulated AI/player (lock → the free camera stops).
        if (player.Playing)
        {
            var key = HitPlayer(p);
            // HitPlayer returns 0 for no hit, and only simulated characters can be grabbed; in
            // play mode gizmo handles are never tested.
            if (key != 0 && SelriliaScenarioPlayer.IsSimulated(key))
            {
                draggingPlayer = key;
                draggingPlayerActive = true;
            }
            return;
        }

        // Gizmo handles have first grab at the panel.
        var handle = HitGizmo(p);
        if (handle != Handle.None) StartGizmo(handle, p);
    }

    void OnPointerMove(PointerMoveEvent ev)
    {
        var p = (Vector2)ev.localPosition;
        // Without capture no button is held, so moves only update the hover highlight.
        if (!PointerCaptureHelper.HasPointerCapture(viewport, ev.pointerId))
        {
            hover = HitGizmo(p);  // drive the gizmo's highlights when not dragging
            return;
        }
        var move = p - pointerLast;
        pointerLast = p;
        // 16 is a 4 px radius squared. Jitter within it keeps the gesture a click, which
        // OnPointerUp turns into a selection.
        if (!pointerMoved && (p - pointerDown).sqrMagnitude > 16f)
            pointerMoved = true;
        if (!pointerMoved) return;

        if (draggingPlayerActive)  // play-mode simulated character, move it on the floor
        {
            // The dragged character follows the pointer's hit on the floor plane at height Floor
            // and receives its scene x and z.
            if (PlaneHit(WorldDir(Vector3.up), World(new Vector3(0, Floor, 0)), PanelRay(p), out var hit))
            {
                var local = SceneOf(hit);
                player.MoveSimulated(draggingPlayer, local.x, local.z);
            }
            return;
        }

        // Gizmo handle: persistent drag, ctrl or command snaps.
        if (dragHandle != Handle.None)
        {
            DragGizmo(p, ev.ctrlKey || ev.commandKey);
            return;
        }

        // Left drag orbits around the pivot; other buttons pan the pivot in the
        // view plane.
        if (pointerButton == 0)
        {
            yaw += move.x * 0.3f;
            // Orbit turns 0.3° per pixel, and pitch stays within ±89° so the view never passes
            // over a pole.
            pitch = Mathf.Clamp(pitch + move.y * 0.3f, -89f, 89f);
        } else {
            var r = Quaternion.Euler(pitch, yaw, 0);
            // ppp is world units per pixel at the pivot: the visible height 2·distance·tan(fov/2)
            // divided by the viewport's pixel height. At distance 10, a 60° field of view and 600
            // px this gives 11.55 / 600 ≈ 0.019.
            float ppp = distance * 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / ViewSize.y;
            // The pivot moves against the pointer so the scene follows it; y enters with the
            // opposite sign because panel y grows downward.
            target -= r * Vector3.right * (move.x * ppp) - r * Vector3.up * (move.y * ppp);
        }
    }

    void OnPointerUp(PointerUpEvent ev)
    {
        if (PointerCaptureHelper.HasPointerCapture(viewport, ev.pointerId))
            PointerCaptureHelper.ReleasePointer(viewport, ev.pointerId);
        // free is computed before the drag flags below are cleared, because it depends on them.
        bool free = !pointerMoved && ev.button == 0 && dragHandle == Handle.None && !draggingPlayerActive;
        if (dragHandle != Handle.None)
        {
            dragHandle = Handle.None;
            dirtyLists = dirtyBottom = dirtyInspector = true;  // flush once per gesture
        }
        draggingPlayerActive = false;
        pointerButton = -1;
        // An unmoved left click that started no drag selects whatever PickElement finds.
        if (free && !Locked) Select(PickElement(ev.localPosition), null);
    }

    void OnWheel(WheelEvent ev)
    {
        // Dolly-zoom like the world camera: little scroll = little zoom.
        float d = Mathf.Sign(ev.delta.y) * Mathf.Min(1f, Mathf.Abs(ev.delta.y) / 3f);
        distance = Mathf.Clamp(distance * (1f + d * 0.15f), 0.3f, 400f);
        ev.StopPropagation();  // keep the scene panel frozen (otherwise it scrolls)
    }

    /// <summary>Player whose body is under the pointer.</summary>
    int HitPlayer(Vector2 pointer)
    {
        float fy = Floor;
        foreach (var key in player.PlayerKeys())
        {
            var xz = player.PlayerPosition(key);
            var feet = World(new Vector3(xz.x, fy + 0.2f, xz.y));
            var head = World(new Vector3(xz.x, fy + 1.45f, xz.y));
            if (!Project(feet, out var a) || !Project(head, out var b)) continue;
            Project(feet + cam.transform.right * 0.2f, out var edge);
            float bodyWidth = Mathf.Clamp((edge - a).magnitude * 2f, 6f, 80f);
            // The body is a screen segment from 0.2 to 1.45 units above the floor. Its width is
            // twice the projected length of 0.2 units along camera right, kept within 6 to 80 px,
            // plus 6 px of slack. The first key in PlayerKeys order that matches wins, not the
            // nearest one.
            if (SegmentDistance(pointer, a, b) <= bodyWidth * 0.5f + 6f) return key;
        }
        return 0;
    }

    /// <summary>Nearest pickable item under the pointer, within a 12 px forgiveness.</summary>
    string PickElement(Vector2 pointer)
    {
        if (cam == null) return null;
        var ray = PanelRay(pointer);
        string best = null; float bestT = float.MaxValue;
        // Offer keeps the smallest distance over all elements and tests, so the candidate nearest
        // the camera wins.
        void Offer(string id, float t) { if (t < bestT) { bestT = t; best = id; } }

        foreach (var e in Elements)
        {
            string id = e.Str("id"), type = e.Str("type");
            if (Hidden(e)) continue;
            var local = ScenePosition(e);
            var w = World(local);
            float rayDist = Vector3.Distance(cam.transform.position, w);
            // An origin marker within 12 px is offered 0.01 nearer than the element itself, so it
            // wins ties against another element at the same distance.
            if (Project(w, out var c) && ((c - pointer).magnitude < 12f)) Offer(id, rayDist - 0.01f);
            switch (type)
            {
                case "model":
                    if (player.ModelBounds(id) is not Bounds b) break;
                    if (!b.IntersectRay(ray, out float t)) break;
                    Offer(id, t);
                    break;
                case "portal":
                    // A portal ring stands upright in the plane spanned by its yaw-rotated right
                    // axis and up, at its radius. It hits on the rim within 10 px, or inside it
                    // when every ring point projected.
                    var ring = RingPoints(w, WorldDir(Quaternion.Euler(0, SceneYaw(e), 0) * Vector3.right),
                        WorldDir(Vector3.up), e.F("radius", 1f), 64);
                    if (PolylineDistance(pointer, ring) < 10f
                        || (ring.All(x => !float.IsNaN(x.x)) && InPolygon(pointer, ring)))
                        Offer(id, rayDist);
                    break;
                case "zone":
                    if (!PlaneHit(WorldDir(Vector3.up), World(new Vector3(0, Floor, 0)), ray, out var floor)) break;
                    var h = SceneOf(floor) - local;
                    float scale = e.Obj("transform").F("scale", 1f);
                    bool inside = e.Str("shape") == "box"
                        ? Mathf.Abs((Quaternion.Euler(0, -SceneYaw(e), 0) * h).x) <= e.F("sizeX", 2f) * scale / 2f
                          && Mathf.Abs((Quaternion.Euler(0, -SceneYaw(e), 0) * h).z) <= e.F("sizeZ", 2f) * scale / 2f
                        : new Vector2(h.x, h.z).magnitude <= e.F("radius", 1f) * scale;
                    if (!inside) break;
                    // Zones are offered 0.5 behind their floor hit, so markers and models standing
                    // on them win.
                    Offer(id, Vector3.Distance(cam.transform.position, floor) + 0.5f);
                    break;
                case "sound":
                    // Sounds have only their marker, picked within a wider 18 px radius.
                    if (Project(w, out var s) && ((s - pointer).magnitude < 18f)) Offer(id, rayDist);
                    break;
            }
        }
        return best;
    }
}
