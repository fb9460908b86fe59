/*
 * Lists the kinds of recipe step: Feature, Fmt, WriteValue and Clear.
 */
namespace Dratetra.Core.Recipe
{
    public enum StepKind
    {
        Feature,
        Fmt,
        WriteValue,
        Clear,
    }
}
