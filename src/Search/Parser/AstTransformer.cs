/*
 * Simplifies a parsed search query tree by applying a fixed list of rewrite rules until nothing
 * changes. Transform hands CombinedTransformer to the tree's own Transform and repeats while that
 * call returns a node. CombinedTransformer runs the rules from GetTransformer in order on one
 * node, and each rule sees the previous rule's output. A rule returns null when it does not apply;
 * many rules edit a node's Items or Options lists in place and then return that same node to
 * signal a change. Sort options are lifted upward and deduplicated, and with
 * ExtendedTransformation set they are finally stripped.
 */
using Dacryptero.Search.AST;
namespace Dacryptero.Search.Parser; 

public class AstTransformer
{
    /// <summary>
    /// When true, GetTransformer adds RemoveSortings as a last rule, so sort options are removed
    /// from every Group that carries them.
    /// </summary>
    public bool ExtendedTransformation { get; set; }

    public AstBase Transform(AstBase ast)
    {
        bool transformed;
        // Whole passes repeat until the tree's Transform returns null, which this loop takes to
        // mean that no rule changed anything; the loop ends only then, so a rule must stop
        // reporting a change once its pattern is gone.
        do
        {
            var resultAst = ast.Transform(CombinedTransformer);
            transformed = resultAst is not null;
            ast = resultAst ?? ast;
        } while (transformed);
        return ast;
    }

    /// <summary>
    /// Feeds each rule's result into the next rule, so a rule can act on a node that an earlier
    /// rule just produced, and returns null only when no rule applied.
    /// </summary>
    private AstBase? CombinedTransformer(AstBase ast)
    {
        var transformed = false;
        foreach (var transFunc in GetTransformer())
        {
            var resultAst = transFunc(ast);
            if (resultAst is null) continue;
            transformed = true;
            ast = resultAst;
        }
        if (!transformed) return null;
        return ast;
    }
    /// <summary>
    /// Rules run in this order on the same node within one call, so the wrapper Group made by
    /// MoveSortingsUp is already checked by EliminateConflictingSortings before the call returns.
    /// </summary>
    private IEnumerable<Func<AstBase, AstBase?>> GetTransformer()
    {
        yield return RemoveEmptyGroups;
        yield return RemoveDoubleNegation;
        yield return FlipBooleanLogic;
        yield return MoveSingleCollections;
        yield return QuickFail;
        yield return QuickSucceed;
        yield return RemoveNeutralElement;
        yield return MergeSameGroups;
        yield return MergeAndOptions;
        yield return RemoveConflictingOptions;
        yield return MoveSortingsUp;
        yield return EliminateConflictingSortings;
        if (!ExtendedTransformation) yield break;
        yield return RemoveSortings;
    }

    private AstBase? RemoveEmptyGroups(AstBase ast)
    {
        // Only a Group empty on both counts becomes Fail; a Group with options but no items is
        // kept, because the else branch is not reached for it.
        if (ast is Group group)
        {
            if (group.Items.Count == 0 && group.Options.Count == 0) return Fail.Default;
        }
        else if (ast is AstCollectionBase collection)
        {
            if (collection.Items.Count == 0) return Fail.Default;
        }
        return null;
    }

    private AstBase? RemoveDoubleNegation(AstBase ast)
    {
        if (ast is Negation outer && outer.Item is Negation inner)
        {
            return inner.Item;
        }
        return null;
    }

    private AstBase? FlipBooleanLogic(AstBase ast)
    {
        if (ast is Negation { Item: Succeed })
        {
            return Fail.Default;
        }
        if (ast is Negation { Item: Fail })
        {
            return Succeed.Default;
        }
        return null;
    }

    private AstBase? MoveSingleCollections(AstBase ast)
    {
        // A one-item collection is replaced by its item, except a Group that still carries
        // options, whose options would otherwise be lost.
        if(ast is AstCollectionBase { Items.Count: 1 } collection)
        {
            if (ast is not Group { Options.Count: > 0 })
            {
                return collection.Items[0];
            }
        }
        return null;
    }

    private AstBase? QuickFail(AstBase ast)
    {
        if (ast is AndGroup { Items: var items })
        {
            // A single Fail makes the whole AND fail, whatever the other items are.
            if (items.Any(x => x is Fail)) return Fail.Default;
        }
        return null;
    }

    private AstBase? QuickSucceed(AstBase ast)
    {
        if (ast is OrGroup { Items: var items })
        {
            // A single Succeed makes the whole OR succeed, whatever the other items are.
            if (items.Any(x => x is Succeed)) return Succeed.Default;
        }
        return null;
    }

    /// <summary>
    /// Drops neutral elements in place and returns the same node when anything was removed. After
    /// each RemoveAt the index steps back, so the item that slid into the freed slot is checked
    /// too.
    /// </summary>
    private AstBase? RemoveNeutralElement(AstBase ast)
    {
        var transformed = false;
        if (ast is Group g)
        {
            for (var index = 0; index < g.Items.Count; index++)
            {
                if (g.Items[index] is Fail)
                {
                    g.Items.RemoveAt(index);
                    index--;
                    transformed = true;
                }

            }
        }
        // Succeed is dropped from an AND only when CalcMaximum is set; otherwise Succeed items
        // stay.
        if (ast is AndGroup { CalcMaximum: true } andGroup)
        {
            for (var index = 0; index < andGroup.Items.Count; index++)
            {
                if (andGroup.Items[index] is Succeed)
                {
                    andGroup.Items.RemoveAt(index);
                    index--;
                    transformed = true;
                }

            }
        }
        if (ast is OrGroup orGroup)
        {
            for (var index = 0; index < orGroup.Items.Count; index++)
            {
                if (orGroup.Items[index] is Fail)
                {
                    orGroup.Items.RemoveAt(index);
                    index--;
                    transformed = true;
                }
            }
        }

        // For XOR, Fail is neutral and is removed, and Succeed XOR x equals NOT x, so a Succeed is
        // removed after negating a neighbour. Example: [Succeed, A, B] negates A (at index 0 the
        // next item is taken) and becomes [NOT A, B]; [A, Succeed] becomes [NOT A].
        if (ast is XorGroup { Items.Count: >= 2 } xorGroup)
        {
            for (var index = 0; index < xorGroup.Items.Count; index++)
            {
                if (xorGroup.Items[index] is Fail)
                {
                    xorGroup.Items.RemoveAt(index);
                    transformed = true;
                    index--;
                }
                else if (xorGroup.Items[index] is Succeed && xorGroup.Items.Count >= 2)
                {
                    if (index == 0) xorGroup.Items[1] = new Negation(xorGroup.Items[1]);
                    else xorGroup.Items[index-1] = new Negation(xorGroup.Items[index-1]);

                    xorGroup.Items.RemoveAt(index);
                    transformed = true;
                    index--;
                }

            }
        }
        if (!transformed) return null;
        return ast;
    }

    /// <summary>
    /// Flattens nested groups of the same kind into their parent in place. A flattened child's
    /// items go to the end of the list, where the same loop reaches them, so deeper nesting is also
    /// flattened in one call.
    /// </summary>
    private AstBase? MergeSameGroups(AstBase ast)
    {
        var transformed = false;
        if (ast is Group group)
        {
            for (var index = 0; index < group.Items.Count; index++)
            {
                if (group.Items[index] is not Group subGroup) continue;
                transformed = true;
                // An empty child Group becomes Fail in its slot rather than being merged;
                // otherwise its options join the parent's options and its items are appended.
                if (subGroup.Items.Count == 0 && subGroup.Options.Count == 0)
                {
                    group.Items[index] = Fail.Default;
                }
                else
                {
                    group.Options.AddRange(subGroup.Options);
                    group.Items.RemoveAt(index);
                    group.Items.EnsureCapacity(subGroup.Items.Count);
                    group.Items.AddRange(subGroup.Items);
                    index--;
                }
            }
        }

        if (ast is AndGroup andGroup)
        {
            for (var index = 0; index < andGroup.Items.Count; index++)
            {
                // Only AND children with the same CalcMaximum value are merged; children with a
                // different value stay nested.
                if (andGroup.Items[index] is not AndGroup subGroup || andGroup.CalcMaximum!=subGroup.CalcMaximum) continue;
                transformed = true;
                andGroup.Items.RemoveAt(index);
                andGroup.Items.EnsureCapacity(subGroup.Items.Count);
                andGroup.Items.AddRange(subGroup.Items);
                index--;
            }
        }
        if (ast is OrGroup orGroup)
        {
            for (var index = 0; index < orGroup.Items.Count; index++)
            {
                if (orGroup.Items[index] is not OrGroup subGroup || orGroup.CalcMaximum!=subGroup.CalcMaximum) continue;
                transformed = true;
                orGroup.Items.RemoveAt(index);
                orGroup.Items.EnsureCapacity(subGroup.Items.Count);
                orGroup.Items.AddRange(subGroup.Items);
                index--;
            }
        }
        if (!transformed) return null;
        return ast;
    }

    private AstBase? RemoveConflictingOptions(AstBase ast)
    {
        // Returns Fail for a Group whose options cannot all hold: two different roles, two
        // different types, or a type other than Person together with any attribute or role option.
        if (ast is Group group)
        {
            //RoleOption
            if (group.Options.OfType<RoleOption>().Select(x => x.Role).Distinct().Count() > 1) return Fail.Default;
            //TypeOption
            if (group.Options.OfType<TypeOption>().Select(x => x.Type).Distinct().Count() > 1) return Fail.Default;
            // The nullable cast makes a missing type option give null rather than the enum's
            // default value.
            var typeOption = group.Options.OfType<TypeOption>().Select(x => (SearchResultType?)x.Type).FirstOrDefault();
            if (typeOption is { } type && type != SearchResultType.Person)
            {
                if (group.Options.Any(x => x is AttributeOption or RoleOption))
                    return Fail.Default;
            }
        }

        return null;
    }

    private AstBase? MergeAndOptions(AstBase ast)
    {
        if (ast is AndGroup andGroup)
        {
            // Applies only when every AND item is a Group holding options and no items; their
            // options are then concatenated into one new Group. All is true on an empty list, so
            // an AND with no items also yields a new empty Group.
            if (!andGroup.Items.All(x => x is Group { Options.Count: >0, Items.Count: 0 })) return null;
            var group = new Group();
            foreach (var item in andGroup.Items)
            {
                group.Options.AddRange(((Group)item).Options);
            }

            return group;
        }
        return null;
    }

    /// <summary>
    /// Hoists sort options out of child Groups into a new Group that wraps the node. The children
    /// lose their sort options, so on the next pass the wrapped node has nothing left to hoist and
    /// is not wrapped again.
    /// </summary>
    private AstBase? MoveSortingsUp(AstBase ast)
    {
        if (ast is AndGroup andGroup)
        {
            var options = new List<OptionBase>();
            foreach (var item in andGroup.Items)
            {
                if (item is not Group group) continue;
                options.AddRange(group.Options.Where(x => x is SortOption));
                group.Options.RemoveAll(x => x is SortOption);
            }

            if (options.Count > 0)
            {
                var group = new Group();
                group.Options.AddRange(options);
                group.Items.Add(andGroup);
                return group;
            }
        }
        if (ast is OrGroup orGroup)
        {
            var options = new List<OptionBase>();
            foreach (var item in orGroup.Items)
            {
                if (item is not Group group) continue;
                // For an OR, only the sort options of the first child Group that has any are kept,
                // but they are stripped from every child.
                if (options.Count == 0)
                {
                    options.AddRange(group.Options.Where(x => x is SortOption));
                }
                group.Options.RemoveAll(x => x is SortOption);
            }

            if (options.Count > 0)
            {
                var group = new Group();
                group.Options.AddRange(options);
                group.Items.Add(orGroup);
                return group;
            }
        }
        if(ast is XorGroup xorGroup)
        {
            bool removed = false;
            foreach (var item in xorGroup.Items)
            {
                if (item is not Group group) continue;
                // Sort options inside XOR children are discarded, not lifted.
                removed |= group.Options.RemoveAll(x => x is SortOption) > 0;
            }
            if (removed) return xorGroup;

        }
        if (ast is Negation negation)
        {
            if (negation.Item is Group group)
            {
                
                var options = new List<OptionBase>();
                // Under a negation the lifted sort options have their direction flipped, Ascending
                // to Descending and back, and any other direction is kept. AddRange enumerates the
                // projection before RemoveAll strips the originals.
                options.AddRange(group.Options.OfType<SortOption>().Select(x =>
                {
                    SortOption.SortDirection direction = x.Direction switch
                    {
                        SortOption.SortDirection.Ascending => SortOption.SortDirection.Descending,
                        SortOption.SortDirection.Descending => SortOption.SortDirection.Ascending,
                        _ => x.Direction
                    };
                    return new SortOption(x.Target, x.Name, direction);
                }));
                group.Options.RemoveAll(x => x is SortOption);
                if (options.Count > 0)
                {
                    var g = new Group();
                    g.Options.AddRange(options);
                    g.Items.Add(negation);
                    return g;
                }

            }
        }
        return null;
    }

    /// <summary>
    /// Removes duplicate and conflicting sort options from a Group in place. activeOptions holds
    /// the indices of sort options kept so far; a sort option equal to a kept one is dropped, and
    /// one that IsConflicting with a kept one removes both.
    /// </summary>
    private AstBase? EliminateConflictingSortings(AstBase ast)
    {
        if (ast is Group { Options.Count: >0 } group)
        {
            var transformed = false;
            var activeOptions = new HashSet<int>();
            for (var index = 0; index < group.Options.Count; index++)
            {
                if (group.Options[index] is not SortOption option) continue;
                var remove = false;
                foreach (var optionIndex in activeOptions)
                {
                    var sortOption = (SortOption)group.Options[optionIndex];
                    if (option.Equals(sortOption))
                    {
                        group.Options.RemoveAt(index);
                        index--;
                        remove = true;
                        break;
                    }
                    if (option.IsConflicting(sortOption))
                    {
                        // The later index goes first, so optionIndex still points at the kept
                        // option. Example: options [S1, X, S2, Y] with S2 conflicting with S1
                        // leave [X, Y], and index goes from 2 to 0, so the loop resumes at 1 with
                        // Y.
                        group.Options.RemoveAt(index);
                        group.Options.RemoveAt(optionIndex);
                        // Kept indices above optionIndex shift down by one. The set is replaced
                        // rather than edited, and the break right after ends the foreach over it.
                        activeOptions = activeOptions.Where(x => x != optionIndex).Select(x => x > optionIndex ? x - 1 : x).ToHashSet();
                        index -= 2;
                        remove = true;
                        break;
                    }
                }

                if (!remove)
                {
                    activeOptions.Add(index);
                }
                else
                {
                    transformed = true;
                }

            }
            if (transformed) return ast;
        }

        return null;
    }

    /// <summary>
    /// Strips every sort option from a Group; a Group left with no options and no items becomes
    /// Succeed.
    /// </summary>
    private AstBase? RemoveSortings(AstBase ast)
    {
        if (ast is Group group)
        {
            if (group.Options.RemoveAll(x => x is SortOption) > 0)
            {
                if (group.Options.Count == 0 && group.Items.Count == 0) return Succeed.Default;
                return group;
            }
            return null;
        }
        return null;
    }
}
