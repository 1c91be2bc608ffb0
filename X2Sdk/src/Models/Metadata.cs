using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace X2Sdk.Models;

/// <summary>
/// Metadata of a measurement.
/// It contains additional information about the measurement such as its setting.
/// </summary>
public class Metadata : NamedString, IEnumerable<Metadata>
{
    /// <summary>
    /// The unique key of the metadata. It identifies the instance and is used to retrieve a specific child instance.
    /// </summary>
    public string Key { get; private set; }
    /// <summary>
    /// The child metadata.
    /// </summary>
    public ReadOnlyCollection<Metadata> Children { get; private set; }
    /// <summary>
    /// Returns <c>true</c> if the metadata contains child metadata.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Returns the metadata with the specified key,
    /// otherwise <c>null</c> if no such metadata was found.
    /// </summary>
    /// <param name="key">The key of the metadata.</param>
    public Metadata this[string key] => Children.SingleOrDefault(t => t.Key == key);

    internal Metadata(string key, string name, string text) : this(key, name, text, new Collection<Metadata>())
    {
    }

    internal Metadata(string key, string name, string text, Collection<Metadata> children) : base(name, text)
    {
        // Key is required because the indexer, Equals and GetHashCode all use it without a null
        // check.
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        if (children == null)
            throw new ArgumentNullException(nameof(children));
        // Null children are rejected so that the indexer, Equals and the recursive ToString can
        // dereference every child.
        if (children.Contains(null))
            throw new ArgumentNullException(nameof(children));

        Key = key;
        // An empty collection from the short constructor gives Children.Count of 0, so HasChildren
        // is false and never hits a null.
        Children = new ReadOnlyCollection<Metadata>(children);
    }

    /// <summary>
    /// Returns the enumerator to iterate over the child metadata.
    /// </summary>
    public IEnumerator<Metadata> GetEnumerator() => Children.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Checks if the specified object has the same values as the current object.
    /// </summary>
    /// <param name="obj">The object to check.</param>
    public override bool Equals(object obj)
    {
        if (!(obj is Metadata metadata))
            return false;

        // Passing obj to the base comparison also compares the name and text inherited from
        // NamedString.
        bool eq1 = base.Equals(obj);
        bool eq2 = Key.Equals(metadata.Key);
        // Children are compared in order, and each child recursively through this same Equals.
        bool eq3 = Children.SequenceEqual(metadata.Children);
        return eq1 && eq2 && eq3;
    }

    /// <summary>
    /// Serves as a hash function for this type.
    /// </summary>
    public override int GetHashCode()
    {
        // Children are left out of the hash; that stays consistent because equal instances also
        // have equal keys and base values.
        return Key.GetHashCode() ^ base.GetHashCode();
    }

    /// <summary>
    /// Returns a <see cref="String"/> representation of this metadata.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        RecurseMetaBuild(builder, 0, this);
        return builder.ToString();
    }

    private static void RecurseMetaBuild(StringBuilder builder, int depth, Metadata metadata)
    {
        // The plus sign comes before the indentation, so a parent line is shifted one character
        // right of its siblings that have no children.
        if (metadata.HasChildren)
            builder.Append("+");
        // Each level adds two spaces; a child at depth 2 gets four spaces before its "key: name:
        // text" line.
        for (int i = 0; i < depth; i++)
            builder.Append("  ");
        builder.Append($"{metadata.Key}: {metadata.Name}: {metadata.Text}\n");

        // The recursion goes as deep as the tree itself, and the lines come out in depth-first,
        // pre-order sequence.
        foreach (Metadata child in metadata)
            RecurseMetaBuild(builder, depth + 1, child);
    }
}
