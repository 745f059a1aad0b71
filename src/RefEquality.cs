/*
 * Reference-identity comparer for object-keyed collections; RuntimeHelpers hashing ignores any
 * overridden GetHashCode, matching the reference == check.
 */
namespace ConstanceDebug
{
    // IEqualityComparer<object> that compares references only.
    internal sealed class RefEquality : System.Collections.Generic.IEqualityComparer<object>
    {
        public bool Equals(object a, object b) { return a == b; }
        public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }
}
