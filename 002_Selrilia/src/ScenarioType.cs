using System;
using UnityEngine;

/// <summary>
/// One kind of scenario element, trigger, condition or action: what the editors show for it and
/// the fields they build their controls from.
/// </summary>
public class ScenarioType
{
    public string id;
    public string label;
    public string help;
    public Color color;
    /// <summary>Groups, start and end have none; readers go through it without a check.</summary>
    public ScenarioField[] fields = new ScenarioField[0];
    /// <summary>One line for a rule's trigger, condition or action; the second argument names an
    /// element by its id.</summary>
    public Func<JObj, Func<string, string>, string> text;
}

/// <summary>One field of a ScenarioType: its key in the JSON, its control and its default.</summary>
public class ScenarioField
{
    public string key;
    public string label;
    public string help;
    public ScenarioFieldKind kind;
    public object def;
    public float step;
    /// <summary>The field shows only when this holds for the object being edited.</summary>
    public Func<JObj, bool> showIf;
    /// <summary>Each entry is the stored value, then its label.</summary>
    public string[][] options;
    /// <summary>For Element and Elements fields: the element types that may be chosen.</summary>
    public string[] types;
    /// <summary>The editor's name for types.</summary>
    public string[] elementTypes { get => types; set => types = value; }
    /// <summary>For File fields: the library files that fit ("splat", "model", "sound").</summary>
    public string fileKind;
}
