namespace Python.Runtime;

/// <summary>A PyObject* that its holder does not own.</summary>
readonly struct BorrowedReference(IntPtr pointer)
{
    public readonly IntPtr Pointer = pointer;
}

/// <summary>A PyObject* that its holder owns: Dispose drops the reference.</summary>
struct NewReference : IDisposable
{
    IntPtr pointer;

    /// <summary>Takes a reference of its own to a borrowed object.</summary>
    public NewReference(BorrowedReference reference)
    {
        Runtime.Py_IncRef(reference);
        pointer = reference.Pointer;
    }

    public bool IsNull() => pointer == IntPtr.Zero;

    public BorrowedReference Borrow() => new(pointer);

    /// <summary>Hands the reference on; the receiver owns it from then on.</summary>
    public IntPtr Steal()
    {
        IntPtr owned = pointer;
        pointer = IntPtr.Zero;
        return owned;
    }

    public void Dispose()
    {
        if (!IsNull())
            Runtime.Py_DecRef(Borrow());
        pointer = IntPtr.Zero;
    }
}
