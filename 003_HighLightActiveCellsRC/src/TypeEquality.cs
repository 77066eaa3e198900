/// <summary>
/// Decides whether two types match in shape: it strips matching by-ref, pointer and array wrappers
/// recursively, then treats any two constructions of one generic definition as equal, so
/// List&lt;int&gt;[] matches List&lt;string&gt;[] while int[] and long[] do not.
/// </summary>
static class TypeEquality {
    public static bool AreTypesEquivalent(System.Type left, System.Type right) {
        // Casting to object forces a reference comparison instead of Type's overloaded ==
        // operator.
        if ((object)left == (object)right) {
            return (true);
        }
        if (((object)left == null) || ((object)right == null)) {
            return (false);
        }
        if (left.IsByRef) {
            if (!right.IsByRef) {
                return (false);
            }
            return (AreTypesEquivalent(left.GetElementType(), right.GetElementType()));
        }
        if (right.IsByRef) {
            return (false);
        }
        if (left.IsPointer) {
            if (!right.IsPointer) {
                return (false);
            }
            return (AreTypesEquivalent(left.GetElementType(), right.GetElementType()));
        }
        if (right.IsPointer) {
            return (false);
        }
        if (left.IsArray) {
            if (!right.IsArray) {
                return (false);
            }
            // Rank must match, so int[] and int[,] differ even though their element types are
            // equal.
            if (left.GetArrayRank() != right.GetArrayRank()) {
                return (false);
            }
            return (AreTypesEquivalent(left.GetElementType(), right.GetElementType()));
        }
        if (right.IsArray) {
            return (false);
        }
        // Closed or partly closed generics collapse to their definition, discarding type
        // arguments.
        if (left.IsGenericType && !left.IsGenericTypeDefinition) {
            left = left.GetGenericTypeDefinition();
        }
        if (right.IsGenericType && !right.IsGenericTypeDefinition) {
            right = right.GetGenericTypeDefinition();
        }
        if ((object)left == (object)right) {
            return (true);
        }
        return (false);
    }
}
