using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace X2Sdk.Models
{
    /// <summary>
    /// Represents a key-value list where value is DateTime;
    /// </summary>
    public class SessionList : ReadOnlyCollection<KeyValuePair<string, DateTime>>
    {
        /// <summary>
        /// Wraps the list as a read-only view without copying it; no null check, the base
        /// constructor rejects null.
        /// </summary>
        internal SessionList(IList<KeyValuePair<string, DateTime>> list) : base(list)
        {
        }
    }
}
