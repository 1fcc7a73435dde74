namespace Python.Runtime;

/// <summary>Python's exception types and its pending error.</summary>
static class Exceptions
{
    public static readonly PyObject ValueError = new(Runtime.PyExc("ValueError"));
    public static readonly PyObject OverflowError = new(Runtime.PyExc("OverflowError"));
    public static readonly PyObject ZeroDivisionError = new(Runtime.PyExc("ZeroDivisionError"));
    public static readonly PyObject RuntimeError = new(Runtime.PyExc("RuntimeError"));

    public static void SetError(BorrowedReference type, string message) => Runtime.PyErr_SetString(type, message);

    public static bool ErrorOccurred() => Runtime.PyErr_Occurred().Pointer != IntPtr.Zero;

    public static void Clear() => Runtime.PyErr_Clear();
}

/// <summary>A Python error as a .NET exception; its Message reads "TypeName: message".</summary>
public class PythonException : Exception
{
    readonly IntPtr type, value, traceback;

    PythonException(string message, IntPtr type, IntPtr value, IntPtr traceback) : base(message)
        => (this.type, this.value, this.traceback) = (type, value, traceback);

    /// <summary>Takes the pending Python error and throws it; declared to return so that callers write throw.</summary>
    internal static Exception ThrowLastAsClrException()
    {
        Runtime.PyErr_Fetch(out IntPtr type, out IntPtr value, out IntPtr traceback);
        Runtime.PyErr_NormalizeException(ref type, ref value, ref traceback);
        using NewReference name = Runtime.PyObject_GetAttrString(new(type), "__name__");
        throw new PythonException($"{Runtime.Str(name.Borrow())}: {Runtime.Str(new(value))}", type, value, traceback);
    }

    /// <summary>Makes this the pending Python error again; Python takes over its references.</summary>
    internal void Restore() => Runtime.PyErr_Restore(type, value, traceback);
}
