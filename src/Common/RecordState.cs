/*
 * A record as a save leaves it: the target's values over the pre image's. SameValue compares two
 * column values through their wrappers.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace OpenFieldService.Plugins.Common
{
    public sealed class RecordState
    {
        private readonly Entity _pre;

        public RecordState(Entity target, Entity pre)
        {
            Target = target;
            _pre = pre;
        }

        public Entity Target { get; }
        public Guid Id => Target.Id;

        public static bool SameValue(object a, object b)
        {
            // Two nulls count as the same value; a null against any other value does not.
            if (a == null || b == null) return a == null && b == null;
            // References match on Id alone, choices on their number and money on its amount. Other
            // values use Equals.
            if (a is EntityReference ra && b is EntityReference rb) return ra.Id == rb.Id;
            if (a is OptionSetValue oa && b is OptionSetValue ob) return oa.Value == ob.Value;
            if (a is Money ma && b is Money mb) return ma.Value == mb.Value;
            return a.Equals(b);
        }

        public T Get<T>(string column)
        {
            // A column the target carries wins even when its value is null, so a cleared column
            // reads as default rather than the pre image's value.
            if (Target != null && Target.Contains(column)) return Target.GetAttributeValue<T>(column);
            return _pre != null ? _pre.GetAttributeValue<T>(column) : default(T);
        }

        /// <summary>
        /// A column missing from the pre image counts as null, so sending null for it is no change.
        /// </summary>
        public bool Changes(string column) =>
            Target != null && Target.Contains(column)
            && !SameValue(Target[column], _pre != null && _pre.Contains(column) ? _pre[column] : null);

        public int? Choice(string column) => Get<OptionSetValue>(column)?.Value;

        public int? ChoiceBefore(string column) => _pre?.GetAttributeValue<OptionSetValue>(column)?.Value;
    }
}
