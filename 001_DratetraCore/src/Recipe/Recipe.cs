/*
 * Declares immutable recipe data: a named list of steps, each an operation kind applied to a range
 * with optional string parameters. Both types are records with hand-written constructors and
 * Deconstruct methods. That gives value equality, with-expressions and positional deconstruction
 * in constructor order.
 */
using System.Collections.Generic;

namespace Dratetra.Core.Recipe;

public sealed record RecipeStep
{
    /// <summary>
    /// Omitted optional parameters become empty strings, not null, though null can still be passed
    /// explicitly.
    /// </summary>
    public RecipeStep(
        StepKind Kind,
        string Range,
        string? Feature = "",
        string? Arg = "",
        string? What = "",
        string? Color = "",
        string? Value = "")
    {
        this.Kind = Kind;
        this.Range = Range;
        this.Feature = Feature;
        this.Arg = Arg;
        this.What = What;
        this.Color = Color;
        this.Value = Value;
    }

    public StepKind Kind { get; init; }
    public string Range { get; init; }
    public string? Feature { get; init; }
    public string? Arg { get; init; }
    public string? What { get; init; }
    public string? Color { get; init; }
    public string? Value { get; init; }

    /// <summary>
    /// Out-parameter order mirrors the constructor, so positional patterns line up with
    /// construction.
    /// </summary>
    public void Deconstruct(
        out StepKind Kind,
        out string Range,
        out string? Feature,
        out string? Arg,
        out string? What,
        out string? Color,
        out string? Value)
    {
        Kind = this.Kind;
        Range = this.Range;
        Feature = this.Feature;
        Arg = this.Arg;
        What = this.What;
        Color = this.Color;
        Value = this.Value;
    }
}

public sealed record Recipe
{
    public Recipe(string ModuleId, string Name, string Input, IReadOnlyList<RecipeStep> Steps)
    {
        this.ModuleId = ModuleId;
        this.Name = Name;
        this.Input = Input;
        this.Steps = Steps;
    }

    public string ModuleId { get; init; }
    public string Name { get; init; }
    public string Input { get; init; }
    /// <summary>
    /// Record equality compares Steps through the list's own Equals, which for List&lt;T&gt; and
    /// arrays is reference equality. Two recipes holding equal steps in different list instances
    /// are therefore not equal.
    /// </summary>
    public IReadOnlyList<RecipeStep> Steps { get; init; }

    public void Deconstruct(out string ModuleId, out string Name, out string Input, out IReadOnlyList<RecipeStep> Steps)
    {
        ModuleId = this.ModuleId;
        Name = this.Name;
        Input = this.Input;
        Steps = this.Steps;
    }
}
