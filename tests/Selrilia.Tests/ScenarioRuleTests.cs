/*
 * Checks the JSON layer and the scenario schema from the outside. SelriliaJson must parse text
 * into objects that keep their key order, write text that parses back to that same text, and clone
 * deeply. SelriliaScenarioSchema.Parse must fill defaults into old or partial scenario files,
 * bring odd values into range, and refuse a wrong format or version. Validate must return readable
 * problem strings rather than throw.
 */
using System;
using System.Linq;
using Xunit;
using JObj = SelriliaJson.SelriliaJsonObject;

/// <summary>The scenario files: their JSON and the schema that cleans them up.</summary>
public class ScenarioRuleTests
{
    [Fact]
    public void JsonKeepsTheKeyOrderAndWritesTheSameTextAgain()
    {
        var o = (JObj)SelriliaJson.Parse("{\"b\": 1, \"a\": [true, null, \"x\\n\\u00e9\", {\"z\": -2.5e3}], \"c\": {}}");
        Assert.Equal(new[] { "b", "a", "c" }, o.Keys);
        // Traced: -2.5e3 is -2.5 × 10³ = -2500, and the number comes back as a double.
        Assert.Equal(-2500d, ((JObj)o.Arr("a")[3]).Num("z"));
        Assert.Equal("x\né", o.Arr("a")[2]);
        string written = SelriliaJson.Write(o);
        // Comparing the written text with a rewrite of its reparse, rather than with the input,
        // lets the writer choose its own spacing while still requiring a fixed point.
        Assert.Equal(written, SelriliaJson.Write((JObj)SelriliaJson.Parse(written)));

        // A clone is deep; a removed key that comes back goes last.
        ((JObj)SelriliaJson.Clone(o)).List("a").Add(1d);
        // Adding to the clone's list leaves the original array at four items, which holds only if
        // Clone copies nested lists too.
        Assert.Equal(4, o.Arr("a").Count);
        o.Remove("b");
        o["b"] = 2d;
        Assert.Equal(new[] { "a", "c", "b" }, o.Keys);
        Assert.Throws<FormatException>(() => SelriliaJson.Parse("{\"a\": 1,}"));
        // ParseValue types bare words: true becomes a bool, 2.5 becomes a double, and anything
        // else stays a string.
        Assert.Equal(new object[] { true, 2.5, "two" }, new[] { "true", "2.5", "two" }.Select(SelriliaJson.ParseValue));
    }

    [Fact]
    public void NormalizeFillsOldAndPartialFilesAndParseRefusesOthers()
    {
        JObj s = SelriliaScenarioSchema.Parse("{\"format\": \"splatara-scenario\", \"version\": 1, \"settings\": {\"players\": 2.6},"
            + " \"variables\": [{\"name\": \"\"}, {\"name\": \"score\"}],"
            + " \"elements\": [{\"id\": \"z\", \"type\": \"zone\", \"custom\": 7}, {\"type\": \"splat\"}],"
            + " \"rules\": [{\"id\": \"r\", \"actions\": [{\"type\": \"show\", \"delay\": -2}]}]}");
        // A player count of 2.6 comes back as 3, so the schema rounds it to a whole number.
        Assert.Equal(3d, s.Obj("settings").Num("players"));
        // The variable with an empty name is dropped, which leaves score alone, and score is given
        // a value of 0.
        Assert.Equal(0d, s.Objects("variables").Single()["value"]);
        JObj zone = s.Objects("elements").Single();
        Assert.Equal(("z", "circle", 1d, 7d), (zone.Str("name"), zone.Str("shape"), zone.Num("radius"), zone.Num("custom")));
        JObj rule = s.Objects("rules").Single();
        Assert.Equal(("start", true, "all"), (rule.Obj("trigger").Str("type"), rule.Bool("once"), rule.Obj("conditions").Str("match")));
        // The negative delay is raised to 0, and the missing fade is filled with 1.5.
        Assert.Equal((0d, 1.5), (rule.Objects("actions")[0].Num("delay"), rule.Objects("actions")[0].Num("fade")));
        string text = SelriliaScenarioSchema.Serialize(s);
        Assert.Equal(text, SelriliaScenarioSchema.Serialize(SelriliaScenarioSchema.Parse(text)));
        Assert.Contains("Rule \"r\": action \"Show\" has no element", SelriliaScenarioSchema.Validate(s, null));
        // A repeated id is one of the problems, not a failure of the check.
        JObj twice = SelriliaScenarioSchema.Parse("{\"format\": \"splatara-scenario\", \"version\": 1,"
            + " \"elements\": [{\"id\": \"z\", \"type\": \"zone\"}, {\"id\": \"z\", \"name\": \"Other\", \"type\": \"zone\"}]}");
        Assert.Contains("\"Other\": its id \"z\" is already used", SelriliaScenarioSchema.Validate(twice, null));

        // FormatException comes both from a different format string and from a version other than
        // 1.
        Assert.Throws<FormatException>(() => SelriliaScenarioSchema.Parse("{\"format\": \"other\", \"version\": 1}"));
        Assert.Throws<FormatException>(() => SelriliaScenarioSchema.Parse("{\"format\": \"splatara-scenario\", \"version\": 2}"));
    }
}
