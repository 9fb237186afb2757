/*
 * Decides whether one stored LiteDB field value matches one query term and, on a match, builds a
 * ResultFound whose Preview lists the matched text with its surrounding context. The two public
 * Search entry points switch on the BsonType. The free-word overload turns each supported type
 * into text and uses a fixed comparer per type, while the field-option overload compares typed
 * values taken from the query. Both pass to private overloads for long, bool, DateTime, double and
 * string, which apply the FieldComparer and return quality 1 with a preview or the shared (0,
 * null) result. String matches trim their preview with SlicePreviewBefore and SlicePreviewAfter,
 * which cut at word boundaries within the context limits.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Buffers;
using System.Text.RegularExpressions;
using Dacryptero.Search.AST;
using LiteDB;
using Serilog;

namespace Dacryptero.Search;

public static class SingleFieldSearcher {
    // constants for printing a preview around a matched term
    private const int MinimumContext = 15; // print at least 15 chars before/after matched term
    private const int MaximumContext = 50; // print at most 50 chars before/after matched term

    /// <summary>
    /// Shared no-match result with quality 0 and no preview, returned for unsupported BSON types,
    /// missing typed query values and failed comparisons.
    /// </summary>
    private static readonly (double foundQuality, ResultFound? foundInfo) defaultValue = (0, null);

    /// <summary>
    /// Tries to find a query term <paramref name="word" /> in a given database field <paramref name="name" /> of type <paramref name="found" />
    /// with a given literal <paramref name="value" />.
    /// </summary>
    /// <returns>A number (<c>foundQuality</c>) which denotes how well the searched term was found in the given value
    /// (0 = not found, 1 = found) and some info about the kind of
    /// the match and the text context where it was found</returns>
    public static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, BsonValue value, string word) {
        // Numbers and booleans must equal the term, strings must contain it, and dates in the
        // sortable "s" text form must start with it, so a term holding only the leading year part
        // matches any date in that year. Because the string overload lower-cases both sides, a
        // stored Boolean rendered as "True" still equals the term "true". Types not listed here,
        // such as binary or ObjectId, never match.
        return value.Type switch {
            BsonType.Int32 => Search(found, name, value.AsInt32.ToString(), FieldComparer.Equality, word),
            BsonType.Int64 => Search(found, name, value.AsInt64.ToString(), FieldComparer.Equality, word),
            BsonType.Boolean => Search(found, name, value.AsBoolean.ToString(), FieldComparer.Equality, word),
            BsonType.DateTime => Search(found, name, value.AsDateTime.ToString("s"), FieldComparer.StartWith, word),
            BsonType.Double => Search(found, name, value.AsDouble.ToString(), FieldComparer.Equality, word),
            BsonType.String => Search(found, name, value.AsString, FieldComparer.Contains, word),
            _ => defaultValue
        };
    }
    
    public static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, BsonValue value, FieldOptionBase field) {
        // When the typed query value that fits the stored type is null, no match is reported.
        // Int32 values widen to long and use the long overload. For dates, the when guard covers
        // all three text comparers: with a query text present they compare the "s" text, and any
        // other comparer, or a missing text, falls back to the typed DateTime comparison.
        return value.Type switch {
            BsonType.Int32 => field.LongValue switch {
                {} l => Search(found, name, value.AsInt32, field.Comparer, l),
                null => defaultValue
            },
            BsonType.Int64 => field.LongValue switch {
                {} l => Search(found, name, value.AsInt64, field.Comparer, l),
                null => defaultValue
            },
            BsonType.Boolean => field.BoolValue switch {
                {} b => Search(found, name, value.AsBoolean, field.Comparer, b),
                null => defaultValue
            },
            BsonType.DateTime => field.Comparer switch {
                FieldComparer.StartWith or FieldComparer.EndsWith or FieldComparer.Contains when field.Value != null => Search(found, name, value.AsDateTime.ToString("s"), field.Comparer, field.Value),
                _ => field.DateTimeValue switch {
                    {} d => Search(found, name, value.AsDateTime, field.Comparer, d),
                    null => defaultValue
                }
            },
            BsonType.Double => field.DoubleValue switch {
                {} d => Search(found, name, value.AsDouble, field.Comparer, d),
                null => defaultValue
            },
            BsonType.String => field.Value switch {
                {} s => Search(found, name, value.AsString, field.Comparer, s),
                null => defaultValue
            },
            _ => defaultValue
        };
    }

    private static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, long dbValue, FieldComparer comparer, long queryValue) {
        // Comparers other than the five ordering and equality ones, such as Contains or Regex,
        // leave isCorrect false, so typed numbers never match them.
        bool isCorrect = comparer switch {
            FieldComparer.Lower => dbValue < queryValue,
            FieldComparer.LowerOrEqual => dbValue <= queryValue,
            FieldComparer.Higher => dbValue > queryValue,
            FieldComparer.HigherOrEqual => dbValue >= queryValue,
            FieldComparer.Equality => dbValue == queryValue,
            _ => false
        };

        if (!isCorrect) return defaultValue;

        var info = new ResultFound(found, name);
        // The preview is the stored value alone as a single Term, with no context around it.
        info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.ToString()));

        return (1, info);
    }

    private static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, bool dbValue, FieldComparer comparer, bool queryValue) {
        // Orders false before true. Lower holds only for stored false against query true, and
        // LowerOrEqual for stored false or an equal pair. Higher holds only for stored true
        // against query false, and HigherOrEqual for query false or an equal pair.
        bool isCorrect = comparer switch {
            FieldComparer.Lower => !dbValue && queryValue,
            FieldComparer.LowerOrEqual => !dbValue || dbValue == queryValue,
            FieldComparer.Higher => dbValue && !queryValue,
            FieldComparer.HigherOrEqual => dbValue == queryValue || !queryValue,
            FieldComparer.Equality => dbValue == queryValue,
            _ => false
        };

        if (!isCorrect) return defaultValue;

        var info = new ResultFound(found, name);
        info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.ToString()));

        return (1, info);
    }

    private static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, DateTime dbValue, FieldComparer comparer, DateTime queryValue) {
        bool isCorrect = comparer switch {
            FieldComparer.Lower => dbValue < queryValue,
            FieldComparer.LowerOrEqual => dbValue <= queryValue,
            FieldComparer.Higher => dbValue > queryValue,
            FieldComparer.HigherOrEqual => dbValue >= queryValue,
            FieldComparer.Equality => dbValue == queryValue,
            _ => false
        };

        if (!isCorrect) return defaultValue;

        var info = new ResultFound(found, name);
        // Renders the date in the same sortable "s" form that the text comparers use.
        info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.ToString("s")));

        return (1, info);
    }

    private static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, double dbValue, FieldComparer comparer, double queryValue) {
        // Every comparison with NaN is false, so a NaN on either side never matches.
        bool isCorrect = comparer switch {
            FieldComparer.Lower => dbValue < queryValue,
            FieldComparer.LowerOrEqual => dbValue <= queryValue,
            FieldComparer.Higher => dbValue > queryValue,
            FieldComparer.HigherOrEqual => dbValue >= queryValue,
            FieldComparer.Equality => dbValue == queryValue,
            _ => false
        };

        if (!isCorrect) return defaultValue;

        var info = new ResultFound(found, name);
        info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.ToString()));

        return (1, info);
    }

    /// <summary>
    /// Comparison is case-insensitive on lower-cased copies, but previews are cut from the original
    /// dbValue so the user sees its real casing. Offsets taken from the lower-cased string are
    /// reused on dbValue, which assumes lower-casing keeps the length. A regex pattern keeps its
    /// casing, since upper-case escapes such as \S differ from lower-case ones.
    /// </summary>
    private static (double foundQuality, ResultFound? foundInfo) Search(FoundType found, string name, string dbValue, FieldComparer comparer, string queryValue) {
        string lowerCased = dbValue.ToLowerInvariant();
        if (comparer != FieldComparer.Regex) queryValue = queryValue.ToLowerInvariant();

        ResultFound info = new ResultFound(found, name);
        
        // Each case returns on a match; a failed check breaks out to the shared no-match result
        // and the built info is discarded.
        switch (comparer) {
            case FieldComparer.Lower: {
                // String.CompareTo is culture-sensitive, so this order follows the current
                // culture's collation rather than raw character codes. The whole value then
                // becomes context from index 0, clipped by SlicePreviewAfter with an ellipsis when
                // it runs past the context limit.
                if (lowerCased.CompareTo(queryValue) < 0) {
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, 0, dbValue.Length));
                    
                    return (1, info);
                }

                break;
            }
            case FieldComparer.LowerOrEqual: {
                if (lowerCased.CompareTo(queryValue) <= 0) {
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, 0, dbValue.Length));

                    return (1, info);
                }

                break;
            }
            case FieldComparer.Higher: {
                if (lowerCased.CompareTo(queryValue) > 0) {
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, 0, dbValue.Length));

                    return (1, info);
                }

                break;
            }
            case FieldComparer.HigherOrEqual: {
                if (lowerCased.CompareTo(queryValue) >= 0) {
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, 0, dbValue.Length));

                    return (1, info);
                }

                break;
            }
            case FieldComparer.Equality: {
                if (lowerCased == queryValue) {
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, 0, dbValue.Length));
                    
                    return (1, info);
                }

                break;
            }
            case FieldComparer.StartWith: {
                // The Term is cut from dbValue with the query's length, so it keeps the stored
                // casing. An empty query matches every value with an empty Term. When the query
                // covers the whole value, SlicePreviewAfter starts at the end and yields an empty
                // Context with no ellipsis.
                if (lowerCased.StartsWith(queryValue)) {
                    info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.Substring(0, queryValue.Length)));
                    info.Preview.AddRange(SlicePreviewAfter(dbValue, queryValue.Length, dbValue.Length));
                    
                    return (1, info);
                }

                break;
            }
            case FieldComparer.EndsWith: {
                if (lowerCased.EndsWith(queryValue)) {
                    // Context is cut backwards from where the suffix begins and the suffix follows
                    // as the Term, so the preview pieces stay in reading order.
                    info.Preview.AddRange(SlicePreviewBefore(dbValue, dbValue.Length - queryValue.Length, 0));
                    info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.Substring(dbValue.Length - queryValue.Length, queryValue.Length)));
                    
                    return (1, info);
                }

                break;
            }
            case FieldComparer.Contains: {
                // IndexOf with a string argument is culture-sensitive, and only the first
                // occurrence is previewed.
                int containsIndex = lowerCased.IndexOf(queryValue);
                
                if (containsIndex >= 0) {
                    // Context pieces are added only when there is text on that side, so a match at
                    // the start or end of the value yields no empty Context entry.
                    if (containsIndex > 0) {
                        info.Preview.AddRange(SlicePreviewBefore(dbValue, containsIndex, 0));
                    }

                    info.Preview.Add(new(ResultFound.FoundPreviewType.Term, dbValue.Substring(containsIndex, queryValue.Length)));

                    if (containsIndex + queryValue.Length < dbValue.Length) {
                        info.Preview.AddRange(SlicePreviewAfter(dbValue, containsIndex + queryValue.Length, dbValue.Length));
                    }
                    
                    return (1, info);
                }

                break;
            }
            // The pattern runs case-insensitively on the original-case value, so the preview
            // offsets and casing come from dbValue.
            case FieldComparer.Regex: {
                try {
                    // An invalid pattern throws here and is caught below, so a bad regex counts as
                    // no match instead of failing the search.
                    Regex regex = new Regex(queryValue, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    Match match = regex.Match(dbValue);

                    if (match.Success) {
                        if (match.Index > 0) {
                            info.Preview.AddRange(SlicePreviewBefore(dbValue, match.Index, 0));
                        }
                        
                        // Only the first match is previewed; the Term is the matched text as it
                        // appears in dbValue.
                        info.Preview.Add(new(ResultFound.FoundPreviewType.Term, match.Value));
                        
                        if (match.Index + match.Value.Length < dbValue.Length) {
                            info.Preview.AddRange(SlicePreviewAfter(dbValue, match.Index + match.Value.Length, dbValue.Length));
                        }
                        
                        return (1, info);
                    }
                } catch (Exception e) {
                    // Logged at debug level only; the case then breaks out to the shared no-match
                    // result.
                    Log.Debug(e, "Invalid regex query {query}", queryValue);
                }

                break;
            }
        }
        
        return defaultValue;
    }

    /// <summary>
    /// Yields a Context piece from start (inclusive) toward maximum (exclusive end), then an
    /// Ellipsis if text was left out. The cut point starts MinimumContext characters past start,
    /// walks forward to the end of the current word and is capped at MaximumContext characters and
    /// at maximum. Example: for "The quick brown foxes jumped over" (33 chars) from 0, pos starts
    /// at 15, which is a space, so the loop stops at once; the Context is "The quick brown", and an
    /// Ellipsis follows because 15 &lt; 33.
    /// </summary>
    public static IEnumerable<ResultFound.FoundPreview> SlicePreviewAfter(string text, int start, int maximum) {
        int pos = start + MinimumContext;

        while (pos < maximum) {
            if (!char.IsLetterOrDigit(text[pos])) break;
            ++pos;
        }

        // If start + MinimumContext already passes maximum, the loop never runs and this clamp
        // brings pos back to maximum, which keeps the Substring in range.
        pos = Math.Min(Math.Min(start + MaximumContext, maximum), pos);
        
        yield return new(ResultFound.FoundPreviewType.Context, text.Substring(start, pos - start));

        if (pos < maximum)
            yield return new(ResultFound.FoundPreviewType.Ellipsis);
    }

    /// <summary>
    /// Mirrors SlicePreviewAfter for the text before a match: start is the exclusive end and
    /// minimum the inclusive lower bound. The Ellipsis comes first when earlier text is dropped,
    /// then the Context, so the pieces stay in reading order.
    /// </summary>
    public static IEnumerable<ResultFound.FoundPreview> SlicePreviewBefore(string text, int start, int minimum) {
        int pos = start - MinimumContext;

        // Walks back to the character before the current word; when it stops on a separator, that
        // separator becomes the first character of the Context. Running past minimum leaves pos at
        // minimum - 1, which the clamp below raises to minimum.
        while (pos >= minimum) {
            if (!char.IsLetterOrDigit(text[pos])) break;
            --pos;
        }

        // Example: start 10 with minimum 0 gives pos -5, so the loop is skipped and the clamp
        // returns 0. No Ellipsis is emitted and the Context is the first 10 characters. A word
        // longer than MaximumContext is cut at start - 50.
        pos = Math.Max(Math.Max(start - MaximumContext, minimum), pos);

        if (pos > minimum)
            yield return new(ResultFound.FoundPreviewType.Ellipsis);

        yield return new(ResultFound.FoundPreviewType.Context, text.Substring(pos, start - pos));
    }
}
