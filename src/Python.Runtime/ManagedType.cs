using System.Runtime.InteropServices;

namespace Python.Runtime;

/// <summary>The .NET side of a Python object that this library made.</summary>
abstract class ManagedType
{
    /// <summary>The .NET object behind a Python object that wraps one; null for any other object.</summary>
    public static ManagedType? GetManagedObject(BorrowedReference ob)
        => ClassManager.IsWrapper(ob) ? (ManagedType?)GCHandle.FromIntPtr(ClassManager.HandleSlot(ob)).Target : null;
}

/// <summary>A .NET object handed to Python.</summary>
sealed class CLRObject(object inst) : ManagedType
{
    public readonly object inst = inst;
}
