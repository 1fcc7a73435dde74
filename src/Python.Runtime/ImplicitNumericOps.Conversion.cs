using System.Reflection;

namespace Python.Runtime;

/// <summary>Finds the implicit numeric conversion that ImplicitNumericOps&lt;T&gt; routes through.</summary>
static class ImplicitNumericOps
{
    /// <summary>Targets in order of preference: integral first, then decimal, then double or float, so results stay exact.</summary>
    static readonly Type[] Targets =
    [
        typeof(long), typeof(ulong), typeof(int), typeof(uint), typeof(short), typeof(ushort),
        typeof(sbyte), typeof(byte), typeof(decimal), typeof(double), typeof(float),
    ];

    /// <summary>T's public static implicit operator from T to a built-in numeric type, or null.</summary>
    public static MethodInfo? GetConversion(Type type)
        => type.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(method => method.Name == "op_Implicit"
                && Array.IndexOf(Targets, method.ReturnType) >= 0
                && method.GetParameters()[0].ParameterType == type)
            .MinBy(method => Array.IndexOf(Targets, method.ReturnType));
}
