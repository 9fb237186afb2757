/*
 * Holds an immutable, ordered sequence of items built from a mix of single values and nested
 * TreeCollection instances, without flattening them at construction. Each slot is a private Node
 * that holds either one item or one subtree, and Count is summed once in the constructor from the
 * children's counts. Enumeration walks the slots depth first and yields subtree contents in place.
 * ToMemory allocates one array of Count elements and lets each subtree fill its own slice. Both
 * depend on every subtree's Count matching the number of items it yields.
 */
using System.Collections;

namespace Dacryptero.Collections
{
    /// <summary>
    /// Immutable collection which can either contain an item or a list of tree collections
    /// </summary>
    public class TreeCollection<T> : IReadOnlyCollection<T>
    {
        public int Count { get; }

        /// <summary>
        /// Tagged slot where HasItem tells whether Item or Tree is set; reading the other member
        /// gives default or null.
        /// </summary>
        private class Node
        {
            private readonly T? item;
            public T Item
            {
                get => this.item!;
            }

            public TreeCollection<T>? Tree { get; }

            public bool HasItem { get; }

            public Node(T item)
            {
                this.item = item;
                this.Tree = null;
                this.HasItem = true;
            }

            public Node(TreeCollection<T> tree)
            {
                this.item = default;
                this.Tree = tree;

                this.HasItem = false;
            }
        }

        // This collection intentionally does not contain a "addItem" or "addTreeCollection" method in order to keep it immutable

        private readonly ReadOnlyMemory<Node> nodes;

        public TreeCollection()
        {
            this.nodes = Memory<Node>.Empty;
            this.Count = 0;
        }

        public TreeCollection(IReadOnlyList<T> items)
        {
            // Each item is wrapped in its own Node here, so later changes to the list's membership
            // do not reach this collection.
            Memory<Node> nodes = new Node[items.Count];

            for (int i = 0; i < items.Count; i++)
            {
                nodes.Span[i] = new Node(items[i]);
            }

            this.nodes = nodes;

            this.Count = items.Count;
        }

        public TreeCollection(T item)
        {
            Memory<Node> nodes = new Node[1];
            nodes.Span[0] = new Node(item);

            this.nodes = nodes;

            this.Count = 1;
        }

        public TreeCollection(ReadOnlySpan<T> items)
        {
            Memory<Node> nodes = new Node[items.Length];

            for (int i = 0; i < items.Length; i++)
            {
                nodes.Span[i] = new Node(items[i]);
            }

            this.nodes = nodes;

            this.Count = items.Length;
        }

        /// <summary>
        /// AsSpan turns a null array into an empty span, so a null array gives an empty collection.
        /// </summary>
        public TreeCollection(params T[] items) : this(items.AsSpan())
        {

        }

        /// <summary>
        /// Subtrees are stored by reference, not copied, and Count adds up their counts, so
        /// children of sizes 2, 0 and 5 give a Count of 7.
        /// </summary>
        public TreeCollection(IReadOnlyList<TreeCollection<T>> items)
        {
            Memory<Node> nodes = new Node[items.Count];

            this.Count = 0;
            for (int i = 0; i < items.Count; i++)
            {
                nodes.Span[i] = new Node(items[i]);
                this.Count += items[i].Count;
            }

            this.nodes = nodes;
        }

        public TreeCollection(TreeCollection<T> item)
        {
            Memory<Node> nodes = new Node[1];
            nodes.Span[0] = new Node(item);

            this.nodes = nodes;

            this.Count = item.Count;
        }

        public TreeCollection(ReadOnlySpan<TreeCollection<T>> items)
        {
            Memory<Node> nodes = new Node[items.Length];

            this.Count = 0;
            for (int i = 0; i < items.Length; i++)
            {
                nodes.Span[i] = new Node(items[i]);
                this.Count += items[i].Count;
            }

            this.nodes = nodes;
        }

        public TreeCollection(params TreeCollection<T>[] items) : this(items.AsSpan())
        {

        }

        /// <summary>
        /// Yields in slot order and recurses into subtrees, so each level of nesting adds one more
        /// nested enumerator.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < this.nodes.Length; i++)
            {
                if (this.nodes.Span[i].HasItem)
                {
                    yield return this.nodes.Span[i].Item;
                }
                else
                {
                    foreach (var item in this.nodes.Span[i].Tree!)
                    {
                        yield return item;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public T[] ToArray()
        {
            return this.ToMemory().ToArray();
        }

        public ReadOnlyMemory<T> ToMemory()
        {
            Memory<T> result = new T[this.Count];

            this.ToMemory(result.Span);

            return result;
        }

        /// <summary>
        /// Writes this tree's items into result, which must be exactly Count long, and hands each
        /// subtree the slice starting at the current offset. For example, slots [a, tree(b, c), d]
        /// write a at 0, then b and c into the slice 1..2; the offset jumps to 3 and d lands there.
        /// </summary>
        protected void ToMemory(Span<T> result)
        {
            int offset = 0;

            for (int i = 0; i < this.nodes.Length; i++)
            {

                if (this.nodes.Span[i].HasItem)
                {
                    result[offset] = this.nodes.Span[i].Item;
                    offset++;
                }
                else
                {
                    // An empty subtree gives a zero-length slice and leaves the offset unchanged.
                    int subEnd = offset + this.nodes.Span[i].Tree!.Count;

                    this.nodes.Span[i].Tree!.ToMemory(result.Slice(offset, subEnd - offset));

                    offset = subEnd;
                }
            }
        }
    }
}
