/*
 * Builds, for one search result, the values it is sorted by, one SortInfoEntry per option of a
 * SortConfig in the same order, and writes them as a JSON array. Score options take the given
 * score directly. Other slots are filled from the searchable's search parts through the config's
 * OptionIndex, so the config needs to have gone through Optimize first. A slot whose option finds
 * no matching part keeps the default entry, which writes as JSON null.
 */
using System.Text.Json;
using Dacryptero.Search.AST;
using LiteDB;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Dacryptero.Search.Sorting;

public struct SortInfo {
    public ReadOnlyMemory<SortInfoEntry> Entries { get; }

    public SortInfo(ReadOnlyMemory<SortInfoEntry> entries) {
        Entries = entries;
    }

    public static SortInfo FromSearchable(ISearchable searchable, SortConfig config, double score) {
        Memory<SortInfoEntry> entries = new SortInfoEntry[config.Options.Count];
        
        if (entries.Length == 0)
            return new(entries);
        
        int totalDirect = 0;

        for (int i = 0; i < config.Options.Count; i++) {
            if (config.Options[i].Target == SortOption.SortTarget.Score) {
                entries.Span[i] = new("score", score);
                ++totalDirect;
            }
        }
        
        if (totalDirect == entries.Length) {
            // no need to get the document if we should only sort by scoring of the search
            return new(entries);
        }
        
        var searchParts = searchable.GetSearchParts();

        foreach (var searchPart in searchParts) {
            if (config.OptionIndex.TryGetValue((searchPart.Type, searchPart.Name), out int index)) {
                // If several parts share the same key, the last one wins.
                entries.Span[index] = SortInfoEntry.FromDbValue(searchPart.Name, searchPart.Value);
            }
        }

        return new(entries);
    }

    public void WriteTo(Utf8JsonWriter writer) {
        writer.WriteStartArray();
        
        for (int i = 0; i < Entries.Length; i++) {
            Entries.Span[i].WriteTo(writer);
        }

        writer.WriteEndArray();
    }
}
