/*
 * Caches frequently compared Type objects and this assembly in static read-only fields, and tests
 * whether a type is Nullable.
 */
using System;
using System.Reflection;

internal static class TypeCatalog
{
    public static readonly Type ObjectType = typeof(object);
    public static readonly Type NullableGenericType = typeof(System.Nullable<>);
    public static readonly Type EnumType = typeof(Enum);
    public static readonly Type ValueTypeType = typeof(ValueType);
    public static readonly Assembly ThisAssembly = typeof(TypeCatalog).Assembly;
    /// <summary>
    /// typeof(int?) gives true. typeof(int) gives false because IsGenericType fails before the
    /// definition is compared.
    /// </summary>
    public static bool IsNullableType(Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == NullableGenericType;
    }
}
