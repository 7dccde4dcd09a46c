using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Scenario editor: the viewport's projection and drawing helpers, the labels over the stage,
/// dragging in the element tree, rules added and deleted, and play started and stopped.
/// </summary>
public partial class SelriliaScenarioEditor : MonoBehaviour
{
    // ---------------------------------------------------- projection

    /// <summary>The viewport's size in panel pixels, never zero.</summary>
    Vector2 ViewSize => new Vector2(Mathf.Max(1f, viewport.worldBound.width), Mathf.Max(1f, viewport.worldBound.height));

    /// <summary>A world point in the viewport's panel pixels (y down); false behind the camera.</summary>
    bool Project(Vector3 world, out Vector2 panel)
    {
        panel = default;
        if (cam == null) return false;
        var v = cam.WorldToViewportPoint(world);
        if (v.z <= cam.nearClipPlane) return false;
        panel = new Vector2(v.x * ViewSize.x, (1f - v.y) * ViewSize.y);
        return true;
    }

    /// <summary>The ray from the camera through a point of the viewport.</summary>
    Ray PanelRay(Vector2 p) => cam.ViewportPointToRay(new Vector3(p.x / ViewSize.x, 1f - p.y / ViewSize.y, 0f));

    /// <summary>The world length that shows as about 90 px at that point, so handles keep their size.</summary>
    float HandleSize(Vector3 world) =>
        Vector3.Distance(cam.transform.position, world) * 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 90f / ViewSize.y;

    /// <summary>A handle's axis in the world: moves and scales follow the element's heading, the yaw ring
    /// turns about the scene's up, pitch about the turned right and roll about the pitched forward.</summary>
    Vector3 AxisDir(Handle h, JObj e)
    {
        var heading = Quaternion.Euler(0f, SceneYaw(e), 0f);
        switch (h)
        {
            case Handle.Y: case Handle.RingY: return WorldDir(Vector3.up);
            case Handle.X: case Handle.RingX: return WorldDir(heading * Vector3.right);
            case Handle.RingZ: return WorldDir(heading * Quaternion.Euler(e.Obj("transform").F("pitch"), 0f, 0f) * Vector3.forward);
            default: return WorldDir(heading * Vector3.forward);
        }
    }

    bool HasTilt(JObj e)
    {
        var t = e.Obj("transform");
        return Math.Abs(t.Num("pitch")) > 0 || Math.Abs(t.Num("roll")) > 0;
    }

    /// <summary>Two unit vectors across the axis, spanning its ring.</summary>
    static void RingBasis(Vector3 axis, out Vector3 u, out Vector3 v)
    {
        u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        v = Vector3.Cross(axis, u).normalized;
    }

    /// <summary>A closed ring of n segments, projected; NaN where a point is behind the camera.</summary>
    List<Vector2> RingPoints(Vector3 c, Vector3 u, Vector3 v, float r, int n)
    {
        var points = new List<Vector2>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            float a = i * 2f * Mathf.PI / n;
            points.Add(Project(c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r, out var p) ? p : new Vector2(float.NaN, float.NaN));
        }
        return points;
    }

    /// <summary>An element's position as its transform holds it, in its group's frame.</summary>
    Vector3 Position(JObj e)
    {
        var p = e.Obj("transform").Obj("position");
        return new Vector3(p.F("x"), p.F("y"), p.F("z"));
    }

    // ---------------------------------------------------- drawing

    /// <summary>The gizmo of the selected element over the stage.</summary>
    void Draw(MeshGenerationContext context)
    {
        var e = Element(selectedElement);
        if (!editing || Locked || cam == null || e == null || Hidden(e)) return;
        DrawGizmo(context.painter2D, e);
    }

    static Color Lit(Color c, bool on) => on ? new Color(c.r + (1f - c.r) * 0.45f, c.g + (1f - c.g) * 0.45f, c.b + (1f - c.b) * 0.45f, c.a) : c;

    static void Stroke(Painter2D painter, Color color, float width, Action path)
    {
        painter.strokeColor = color;
        painter.lineWidth = width;
        painter.BeginPath();
        path();
        painter.Stroke();
    }

    static void FillPolygon(Painter2D painter, Color color, List<Vector2> points)
    {
        painter.fillColor = color;
        painter.BeginPath();
        painter.MoveTo(points[0]);
        for (int i = 1; i < points.Count; i++) painter.LineTo(points[i]);
        painter.ClosePath();
        painter.Fill();
    }

    /// <summary>Each element's name over it and, while playing, each player's over its head; a label
    /// whose point is behind the camera is hidden.</summary>
    void UpdateLabels()
    {
        Place(originLabel, World(new Vector3(0f, Floor, 0f)));
        var shown = new HashSet<string>();
        foreach (var e in Elements.Where(x => !Hidden(x)))
        {
            string id = e.Str("id");
            shown.Add(id);
            if (!labelById.TryGetValue(id, out var label)) label = labelById[id] = Text(labels, "", "ed-label");
            label.pickingMode = PickingMode.Ignore;
            label.text = e.Str("name");
            label.EnableInClassList("ed-label--selected", id == selectedElement);
            Place(label, World(ScenePosition(e)));
        }
        foreach (var id in labelById.Keys.Where(k => !shown.Contains(k)).ToList())
        {
            labelById[id].RemoveFromHierarchy();
            labelById.Remove(id);
        }
        var keys = player.Playing ? player.PlayerKeys() : new List<int>();
        for (int i = 0; i < keys.Count; i++)
        {
            if (!playerLabels.TryGetValue(keys[i], out var label))
            {
                label = playerLabels[keys[i]] = Text(labels, SelriliaScenarioPlayer.PlayerName(keys[i]), "ed-label");
                label.pickingMode = PickingMode.Ignore;
                label.style.color = PlayerColors[i % PlayerColors.Length];
            }
            var xz = player.PlayerPosition(keys[i]);
            Place(label, World(new Vector3(xz.x, Floor + 1.8f, xz.y)));
        }
        foreach (var key in playerLabels.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            playerLabels[key].RemoveFromHierarchy();
            playerLabels.Remove(key);
        }
    }

    void Place(Label label, Vector3 world)
    {
        bool seen = Project(world, out var p);
        label.style.display = seen ? DisplayStyle.Flex : DisplayStyle.None;
        if (!seen) return;
        label.style.left = p.x;
        label.style.top = p.y;
    }

    // ---------------------------------------------------- tree drag

    /// <summary>Past 6 px a press on a row becomes a drag: the row under the pointer takes it before
    /// or after itself, a group in its middle half takes it into itself, the rest of the list at its end.</summary>
    void OnTreePointerMove(PointerMoveEvent ev)
    {
        if (treeDragId == null || ev.pointerId != treeDragPointer) return;
        Vector2 p = ev.position;
        if (!treeDragging)
        {
            if ((p - treeDragFrom).sqrMagnitude < 36f) return;
            treeDragging = true;
            treeGhost = Text(root, Element(treeDragId)?.Str("name") ?? treeDragId, "ed-ghost");
            treeGhost.pickingMode = PickingMode.Ignore;
        }
        treeGhost.style.left = p.x + 12f;
        treeGhost.style.top = p.y + 4f;
        ClearDrop();
        foreach (var (id, row) in rowById)
        {
            var b = row.worldBound;
            if (id == treeDragId || !b.Contains(p)) continue;
            float f = (p.y - b.yMin) / Mathf.Max(1f, b.height);
            dropMode = Element(id)?.Str("type") == "group" && f > 0.25f && f < 0.75f ? "into" : f < 0.5f ? "before" : "after";
            dropTarget = id;
            dropRow = row;
            row.AddToClassList("ed-drop-" + dropMode);
            return;
        }
        if (!elementList.worldBound.Contains(p)) return;
        dropMode = "end";
        elementList.AddToClassList("ed-drop-end");
    }

    void OnTreePointerUp(PointerUpEvent ev)
    {
        if (treeDragId == null || ev.pointerId != treeDragPointer) return;
        string id = treeDragId, target = dropTarget, mode = dropMode;
        bool dragged = treeDragging;
        CancelTreeDrag();
        if (!dragged || mode == null) return;
        MoveInTree(id, mode, target);
        ev.StopPropagation();
    }

    void CancelTreeDrag()
    {
        ClearDrop();
        treeGhost?.RemoveFromHierarchy();
        treeGhost = null;
        treeDragId = null;
        treeDragging = false;
        treeDragPointer = -1;
    }

    /// <summary>Moves an element "into" a group, "before" or "after" another (into that one's group),
    /// or to the "end" of the list (out of any group), keeping where it is in the world: one undo step.</summary>
    void MoveInTree(string id, string mode, string targetId)
    {
        var e = Element(id);
        var target = Element(targetId);
        if (e == null || Locked || (mode != "end" && target == null)) return;
        string parent = mode == "into" ? targetId : mode == "end" ? "" : target.Str("parent");
        if (parent.Length > 0 && SelriliaScenarioSchema.IsInside(scenario, Element(parent), e))
        {
            Status("A group cannot go inside itself.");
            return;
        }
        var pose = SelriliaScenarioSchema.WorldPose(scenario, e);
        Edit(() =>
        {
            SetParentKeeping(e, parent, pose);
            var list = scenario.List("elements");
            list.Remove(e);
            list.Insert(mode == "before" ? list.IndexOf(target) : mode == "after" ? list.IndexOf(target) + 1 : list.Count, e);
        });
    }

    // ---------------------------------------------------- rules and play

    void AddRule()
    {
        if (Locked) return;
        JObj rule = SelriliaScenarioSchema.NewRule(scenario);
        Edit(() => scenario.List("rules").Add(rule));
        Select(null, rule.Str("id"));
    }

    void DeleteRule(JObj r)
    {
        string id = r.Str("id");
        Edit(() => scenario.List("rules").Remove(r));
        if (selectedRule == id) Select(null, null);
    }

    /// <summary>Plays the document as it is now (again from the start while playing).</summary>
    void StartPlaying()
    {
        player.SetScenarioIfChanged(scenario);
        player.Play();
    }

    void StopPlaying() => player.Stop();
}
