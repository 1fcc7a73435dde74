namespace Python.Runtime;

/// <summary>Owns a reference to a Python object; ToString gives Python's str().</summary>
public class PyObject : IDisposable
{
    NewReference reference;

    internal PyObject(BorrowedReference reference) => this.reference = new(reference);

    internal PyObject(NewReference reference) => this.reference = reference;

    internal BorrowedReference Reference => reference.Borrow();

    /// <summary>Hands the owned reference on, as a slot's return value.</summary>
    internal IntPtr Steal() => reference.Steal();

    public override string ToString()
    {
        using (Py.GIL())
            return Runtime.Str(Reference);
    }

    public void Dispose()
    {
        using (Py.GIL())
            reference.Dispose();
    }
}

/// <summary>A Python int.</summary>
class PyInt : PyObject
{
    /// <summary>Makes the int from its decimal text.</summary>
    public PyInt(string value) : base(Runtime.PyLong_FromString(value, IntPtr.Zero, 10)) { }
}
