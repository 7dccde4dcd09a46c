/// <summary>
/// Lists the kinds a scenario field can take, from numbers and text to elements and vectors.
/// </summary>
public enum ScenarioFieldKind
{
    Number,
    Bool,
    Text,
    Select,
    File,
    Element,
    Elements,
    Variable,
    Value,
    Vec3
}
