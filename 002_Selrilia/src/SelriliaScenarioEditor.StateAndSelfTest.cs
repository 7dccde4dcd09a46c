/*
 * Holds the shared state of the scenario editor: the scenario tree, undo and redo history as
 * strings, flags for panels to rebuild, view values and tables that map ids to UI elements. It
 * also runs a self test that drives the editor through its own operations. The test builds the
 * inspector for every part and rule, then adds and undoes every part kind. It moves a part into a
 * group and back out, and saves and rereads a file. It then restores the open scenario's name,
 * saved text and file name and logs one summary line, or logs an error if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public partial class SelriliaScenarioEditor : MonoBehaviour
{
    private static readonly Color AxisX = new Color(1f, 0.27f, 0.23f);
    private static readonly Color AxisY = new Color(0.30f, 0.85f, 0.39f);
    private static readonly Color AxisZ = new Color(0.04f, 0.52f, 1f);
    private static readonly Color[] PlayerColors = { new Color(0.31f, 0.76f, 0.97f), new Color(1f, 0.54f, 0.40f), new Color(0.68f, 0.84f, 0.51f), new Color(0.73f, 0.41f, 0.78f), new Color(1f, 0.84f, 0.31f), new Color(0.56f, 0.64f, 0.68f) };

    private JObj scenario = SelriliaScenarioSchema.Empty();
    /// <summary>
    /// The self test expects Undo to restore the scenario exactly, judged by comparing Serialize
    /// output.
    /// </summary>
    private readonly List<string> undo = new List<string>();
    private readonly List<string> redo = new List<string>();
    private float lastEdit = -10f;
    private bool dirtyLists = true, dirtyInspector = true, dirtyBottom = true;
    private int shownRevision = -1;

    private string shownSimSignature = "", librarySignature = "";
    private List<(string name, string kind, uint kb)> extraFiles = new List<(string, string, uint)>();
    private bool headsetView = true;
    private Matrix4x4 sceneToWorld = Matrix4x4.identity;
    private Quaternion sceneRotation = Quaternion.identity;

    private Vector3 target = new Vector3(0, 1f, 0);
    private float yaw = -29f, pitch = 17f, distance = 5.4f;

    private readonly Dictionary<string, Label> labelById = new Dictionary<string, Label>();
    private readonly Dictionary<int, Label> playerLabels = new Dictionary<int, Label>();
    private int pointerButton = -1;
    private float timeMax = 30f;
    private readonly Dictionary<string, VisualElement> rowById = new Dictionary<string, VisualElement>();
    private int treeDragPointer = -1;

    private enum GizmoMode
    {
        Move,
        Rotate,
        Scale,
    }

    private enum Handle
    {
        None,
        X,
        Y,
        Z,
        PlaneXZ,
        RingY,
        RingX,
        RingZ,
        ScaleAll,
    }

    private void SelfTest()
    {
        try
        {
            int forms = 0;
            // ToList copies the parts before the loop, so selecting one cannot change what is
            // being looped over. Each part and rule adds one form, so 3 parts and 2 rules give
            // forms = 5.
            foreach (var part in Elements.ToList()) { Select(part.Str("id"), null); BuildInspector(); forms++; }
            foreach (var r in Rules.ToList()) { Select(null, r.Str("id")); BuildInspector(); forms++; }
            // The inspector is also built with nothing selected, but that form is not counted.
            Select(null, null);
            BuildInspector();

            // Every part kind is added, then undone back to the starting count, with redo bringing one back.
            var before = Elements.Count();
            foreach (var type in SelriliaScenarioSchema.ElementTypes) AddElement(type.id);
            BuildInspector();
            var added = Elements.Count() == before + SelriliaScenarioSchema.ElementTypes.Length;
            // One Undo per added kind should bring the count back to before. Redo then reapplies
            // only the first add, so the expected count is before + 1, and the Undo that follows
            // removes that add again.
            for (var i = 0; i < SelriliaScenarioSchema.ElementTypes.Length; i++) Undo();
            var back = Elements.Count() == before;
            Redo();
            var redone = Elements.Count() == before + 1;
            Undo();

            // Drag a part onto a group and off again, then undo twice and check the scenario is the one it was.
            var group = "no group to test";
            var g = Elements.FirstOrDefault(x => x.Str("type") == "group");
            // Prefers a part that has no parent. If there is none, it takes any part that is not a
            // group, and that part may already sit in a group.
            var start = Elements.FirstOrDefault(x => x.Str("type") != "group" && x.Str("parent").Length == 0) ?? Elements.FirstOrDefault(x => x.Str("type") != "group");
            if (g != null && start != null)
            {
                var id = start.Str("id");
                var snapshot = SelriliaScenarioSchema.Serialize(scenario);
                var positionBefore = SelriliaScenarioSchema.WorldPose(scenario, start).position;
                MoveInTree(id, "into", g.Str("id"));
                var moved = Element(id);
                var grouped = moved.Str("parent") == g.Str("id");
                // The world position must stay within 0.01 units, so moving a part into a group
                // has to convert its pose rather than keep its local values.
                var stayed = Vector3.Distance(SelriliaScenarioSchema.WorldPose(scenario, moved).position, positionBefore) < 1e-2f;
                MoveInTree(id, "end", null);
                var lifted = Element(id).Str("parent").Length == 0 && Vector3.Distance(SelriliaScenarioSchema.WorldPose(scenario, Element(id)).position, positionBefore) < 1e-2f;
                // The test makes two moves, so it needs two Undo calls to reach the snapshot.
                Undo();
                Undo();
                var undone = SelriliaScenarioSchema.Serialize(scenario) == snapshot;
                // The text stays "no group to test" when the scenario lacks a group or a part that
                // is not a group.
                group = "drop into a group " + (grouped && stayed ? "ok" : "FAILED") + ", back out " + (lifted ? "ok" : "FAILED") + ", undo " + (undone ? "ok" : "FAILED");
            }

            // Write the scenario to disk, reread it and check it serializes back to the same text, then delete the test
            // file and restore the name and saved state of the scenario that was open.
            var name = scenario.Str("name");
            var wasSaved = savedText;
            var wasFile = fileName;
            // Taken before the rename, so it holds the original name and serves as the reference
            // for the intact check.
            var snapshotText = SelriliaScenarioSchema.Serialize(scenario);
            // The temporary name decides the saved file's name, which the next line rebuilds to
            // find it.
            scenario["name"] = "Self test";
            Save();
            var tested = Path.Combine(ScenarioFolder, "Self test.scenario.json");
            var reread = File.ReadAllText(tested);
            // Compares the reparsed file with the raw file text. This checks the parse and
            // serialize round trip on disk, not agreement with the scenario in memory.
            var identical = SelriliaScenarioSchema.Serialize(SelriliaScenarioSchema.Parse(reread)) == reread;
            File.Delete(tested);
            scenario["name"] = name;
            // The saved state and file name are those from before the test's save, so unsaved
            // edits still count as unsaved.
            savedText = wasSaved;
            fileName = wasFile;
            // This fails if Save changed the scenario in any way other than the name, which has
            // just been restored.
            var intact = SelriliaScenarioSchema.Serialize(scenario) == snapshotText;

            Debug.Log($"[SelriliaScenarioEditor] self test: {forms} forms built, add {(added ? "ok" : "FAILED")}, undo {(back ? "ok" : "FAILED")}, redo {(redone ? "ok" : "FAILED")}, save and reopen {(identical ? "identical" : "DIFFERENT")}, scenario {(intact ? "unchanged" : "CHANGED")}, {group}");
        }
        catch (Exception e) { Debug.LogError($"[SelriliaScenarioEditor] self test failed: {e}"); }
    }
}
