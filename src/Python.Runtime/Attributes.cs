namespace Python.Runtime;

/// <summary>Marks a class whose static methods serve Python's operators for a .NET type.</summary>
[AttributeUsage(AttributeTargets.Class)]
sealed class OpsAttribute : Attribute { }

/// <summary>Marks an operator method that is called holding the GIL instead of with it released.</summary>
[AttributeUsage(AttributeTargets.Method)]
sealed class ForbidPythonThreadsAttribute : Attribute { }
