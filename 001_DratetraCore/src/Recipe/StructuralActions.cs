/*
 * Tells whether a feature name is one of a fixed set of structural actions.
 */
namespace Dratetra.Core.Recipe;

public static class StructuralActions
{
    private static readonly string[] List =
    {
        "data.advanced-sort",
        "data.unpivot",
        "sort",
        "dedup",
    };

    public static bool IsStructural(string? feature)
    {
        if (string.IsNullOrEmpty(feature))
        {
            return false;
        }

        // Matching is exact and case-sensitive, so "Sort" or " sort" do not match; null or empty
        // has already returned false.
        foreach (string item in List)
        {
            if (feature == item)
            {
                return true;
            }
        }

        return false;
    }
}
