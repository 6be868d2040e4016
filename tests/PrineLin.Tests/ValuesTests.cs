/*
 * Unit tests for Values and ValueStore, the field rules the pages rest on. A fixed set of Fields
 * covers each kind: radio, a dependent checkbox list with a minimum, number, checkbox, text and
 * profile buttons. NodeOf puts them in one node, and Fresh gives a Values that has learned them.
 * The tests set values and check what Get, IsChanged, ForDoor, ChangedOf and TooFew report.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PrineLin.Core;

namespace PrineLin.Tests;

/// <summary>The rules of Values and ValueStore that the pages rest on.</summary>
public class ValuesTests
{
    /// <summary>
    /// Clone makes the element independent of its JsonDocument, so it stays usable in static fields
    /// and presets.
    /// </summary>
    internal static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Mode's options map a to 1 and b to 2. Items needs at least two picks, depends on mode and
    /// defaults to ["x"].
    /// </summary>
    static readonly Field Mode = new() { Id = "mode", Kind = "radio", Options = [new() { Key = "a", Value = J("1") }, new() { Key = "b", Value = J("2") }] };
    static readonly Field Items = new() { Id = "items", Kind = "checkboxes", MinSelected = 2, DependsOn = ["mode"], DefaultInUse = J("[\"x\"]") };
    static readonly Field Count = new() { Id = "count", Kind = "number", DefaultInUse = J("3") };
    static readonly Field On = new() { Id = "on", Kind = "checkbox" };
    static readonly Field Name = new() { Id = "name", Kind = "text" };
    static readonly Field Profile = new() { Id = "profile", Kind = "profile_buttons" };

    /// <summary>
    /// The validates flag decides whether TooFew checks this node at all.
    /// </summary>
    static Node NodeOf(bool validates = true) => new()
    {
        Id = "go", ValidatesFields = validates, Fields = [Profile, Mode, Items, Count, On, Name],
    };

    static Values Fresh(Node node)
    {
        var values = new Values();
        values.Learn(node.Fields);
        return values;
    }

    [Fact]
    public void Shared_fields_live_in_the_window_and_page_fields_on_their_page()
    {
        var one = new Page { Id = "one", Operations = [NodeOf()] };
        var two = new Page { Id = "two", Operations = [NodeOf()] };
        // Only "mode" is shared. Setting it on the first page changes the second page's value and
        // raises the second page's Changed with "mode", while name stays "" there. ForPage hands
        // back the same Values that Open created.
        var store = new ValueStore(["mode"]);
        var heard = new List<string>();
        var first = store.Open(one);
        var second = store.Open(two);
        second.Changed += heard.Add;
        first.Set(Mode, "b");
        first.Set(Name, "mine");
        Assert.Equal("b", second.Get(Mode));
        Assert.Equal("", second.Get(Name));
        Assert.Contains("mode", heard);
        Assert.Same(first, store.ForPage(one));
    }

    [Fact]
    public void Fixed_values_of_a_page_are_held_unless_equal_to_the_default()
    {
        // A fixed count of 3 equals the default, so it is not held as a change. The fixed name
        // "set" is held.
        var page = new Page { Id = "p", Fixed = new() { ["count"] = J("3"), ["name"] = J("\"set\"") }, Operations = [NodeOf()] };
        var values = new ValueStore().Open(page);
        Assert.False(values.IsChanged(Count));
        Assert.Equal("set", values.Get(Name));
    }

    [Fact]
    public void Offer_does_not_replace_a_persons_answer_and_a_source_change_clears_dependents()
    {
        var values = Fresh(NodeOf());
        // Offer fills an unanswered field. Once Choose records "" as the person's answer, a later
        // Offer leaves it alone.
        values.Offer(Name, "offered");
        Assert.Equal("offered", values.Get(Name));
        values.Choose(Name, "");
        values.Offer(Name, "again");
        Assert.Equal("", values.Get(Name));

        // Setting mode sends items, its dependent, back to its default ["x"], even though items
        // was "x\ny".
        values.Set(Items, "x\ny");
        values.Set(Mode, "b");
        Assert.Equal("x", values.Get(Items));
        // Choosing the default drops the override.
        values.Set(Mode, "a");
        Assert.False(values.IsChanged(Mode));
    }

    [Fact]
    public void ForDoor_sends_each_kind_in_its_own_type()
    {
        var node = NodeOf();
        var values = Fresh(node);
        // The defaults go out as {mode 1 (the first option's value), items ["x"], count 3, on
        // false, name ""}.
        var sent = JsonNode.Parse(values.ForDoor(node))!.AsObject();
        // Unchanged fields keep the default's JSON type; a choice without default its first option's value.
        Assert.Equal("""{"mode":1,"items":["x"],"count":3,"on":false,"name":""}""", sent.ToJsonString());

        values.Set(Mode, "b");
        values.Set(Items, "y\nz");
        // "2.0" goes out as the number 2. Text that is not a usable number, such as "many" or
        // "NaN", goes out as a string.
        values.Set(Count, "2.0");
        values.Set(On, "true");
        values.Set(Name, "hi");
        Assert.Equal("""{"mode":2,"items":["y","z"],"count":2,"on":true,"name":"hi"}""", JsonNode.Parse(values.ForDoor(node))!.ToJsonString());
        values.Set(Count, "many");
        Assert.Equal("many", JsonNode.Parse(values.ForDoor(node))!["count"]!.GetValue<string>());
        values.Set(Count, "NaN");
        Assert.Equal("NaN", JsonNode.Parse(values.ForDoor(node))!["count"]!.GetValue<string>());

        // One row alone, and its log line.
        Assert.Equal("""["q"]""", JsonNode.Parse(values.ForDoor(node, "items", "q"))!["items"]!.ToJsonString());
        Assert.Equal("q", values.ChangedOf(node, "items", "q")["items"]);
        Assert.Equal("y,z", values.ChangedOf(node)["items"]);
        Assert.DoesNotContain("profile", values.ChangedOf(node).Keys);
    }

    [Fact]
    public void TooFew_names_a_list_in_sight_below_its_minimum()
    {
        var node = NodeOf();
        var values = Fresh(node);
        // Items starts with one pick, ["x"], below its minimum of 2. It is reported only when the
        // predicate says it is in sight and the node validates. "x\n\nx" still counts as too few,
        // while "x\ny" passes.
        Assert.Same(Items, values.TooFew(node, _ => true));
        Assert.Null(values.TooFew(node, _ => false));
        Assert.Null(values.TooFew(NodeOf(validates: false), _ => true));
        values.Set(Items, "x\n\nx");
        Assert.Same(Items, values.TooFew(node, _ => true));
        values.Set(Items, "x\ny");
        Assert.Null(values.TooFew(node, _ => true));
    }
}
