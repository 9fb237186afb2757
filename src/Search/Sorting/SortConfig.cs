/*
 * Holds an ordered list of sort options and an index from (FoundType, name) to each option's
 * position in that list. Optimize must run after the list is built. It removes duplicate and
 * conflicting options, drops options whose target is None and falls back to descending score when
 * nothing is left. Only then does it rebuild the index, since positions shift with every removal.
 * SortInfo reads the index to place values, and WriteTo and ToString render the list.
 */
using System.Text;
using System.Text.Json;
using Dacryptero.Search.AST;

namespace Dacryptero.Search.Sorting;

public class SortConfig {
    /// <summary>
    /// Returns a new config with each direction flipped and any other direction kept; its
    /// OptionIndex stays empty until Optimize is called on it.
    /// </summary>
    public SortConfig Negate() {
        var config = new SortConfig();
        
        foreach (var sort in Options) {
            config.Options.Add(new(sort.Target, sort.Name, sort.Direction switch {
                SortOption.SortDirection.Ascending => SortOption.SortDirection.Descending,
                SortOption.SortDirection.Descending => SortOption.SortDirection.Ascending,
                _ => sort.Direction
            }));
        }

        return config;
    }
    
    public void Optimize() {
        Reduce();
        Options.RemoveAll(x => x.Target == SortOption.SortTarget.None);

        if (Options.Count == 0) {
            Options.Add(new(SortOption.SortTarget.Score, null, SortOption.SortDirection.Descending));
        }
        
        OptionIndex.Clear();

        for (int i = 0; i < Options.Count; i++) {
            var option = Options[i];

            // Unnamed options, such as the default score option, get no index entry. Only
            // Attribute and Field targets are indexed, and a later option with the same key
            // overwrites an earlier one.
            if (option.Name == null) continue;
                
            switch (option.Target) {
                case SortOption.SortTarget.Attribute:
                    OptionIndex[(FoundType.Attribute, option.Name)] = i;
                    break;
                case SortOption.SortTarget.Field:
                    OptionIndex[(FoundType.Field, option.Name)] = i;
                    break;
            }
        }
    }

    /// <summary>
    /// Compares each option with every option before it. It drops an option equal to an earlier one
    /// and drops both members of a conflicting pair.
    /// </summary>
    private bool Reduce() {
        bool anyRemoved = false;
        
        for (int i = 0; i < Options.Count; i++) {
            var current = Options[i];

            for (int j = 0; j < i; j++) {
                var before = Options[j];

                if (current.Equals(before)) {
                    Options.RemoveAt(i);
                    // Offsets the loop's ++i so that the element shifted into slot i is checked
                    // next.
                    --i;
                    anyRemoved = true;
                    break;
                }

                if (current.IsConflicting(before)) {
                    // Removing i before j keeps j valid because j < i. The option that followed
                    // current then sits at i - 1, which is where i -= 2 plus the loop's ++i lands.
                    Options.RemoveAt(i); // remove current
                    Options.RemoveAt(j); // remove before
                    i -= 2;
                    anyRemoved = true;
                    break;
                }
            }
        }

        return anyRemoved;
    }

    public void WriteTo(Utf8JsonWriter writer) {
        writer.WriteStartArray();

        foreach (var option in Options) {
            option.WriteTo(writer);
        }

        writer.WriteEndArray();
    }

    public override string ToString() {
        if (Options.Count == 0) return "no sortings";

        var str = new StringBuilder();

        foreach (var option in Options) {
            if (str.Length > 0) str.Append(", ");
            str.Append(option);
        }

        return str.ToString();
    }

    public List<SortOption> Options { get; } = new();
    public Dictionary<(FoundType, string), int> OptionIndex { get; } = new();
}
