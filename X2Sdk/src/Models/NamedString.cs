using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents named string.
    /// </summary>
    public class NamedString
    {
        /// <summary>
        /// Name of the string.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// String value.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Creates a new class instance.
        /// </summary>
        /// <param name="name">Name of the string.</param>
        /// <param name="text">String value.</param>
        internal NamedString(string name, string text)
        {
            // Both parts are required, so Equals and GetHashCode need no null guards.
            if (name == null) throw new ArgumentNullException("name");
            if (text == null) throw new ArgumentNullException("text");

            Name = name;
            Text = text;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            var n = obj as NamedString;
            if (n == null) return false;
            var nameEquals = n.Name == Name;
            var textEquals = n.Text == Text;
            return nameEquals && textEquals;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // XOR of both parts; swapping name and text gives the same hash, which is allowed but
            // collides.
            return Name.GetHashCode()^Text.GetHashCode();
        }
    }
}
