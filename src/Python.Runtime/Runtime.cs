/*
 * Declares the CPython entry points the library calls as P/Invoke externs, plus helpers that read
 * exported data symbols and object headers directly. Parameter and return types of
 * BorrowedReference and NewReference record who owns each reference, so a NewReference result must
 * be disposed or stolen by its caller. The library is loaded once, when the class is first used.
 * Pending-error checks, string reads through a temporary bytes object and header reads sit here,
 * so other files call only named wrappers.
 */
using System.Runtime.InteropServices;

namespace Python.Runtime;

/// <summary>The calls into Debian's CPython 3.11 (libpython3.11) that the library makes.</summary>
static unsafe class Runtime
{
    const string Lib = "libpython3.11.so.1.0";
    /// <summary>
    /// A handle to the same library the DllImport declarations bind to; it is used for GetExport,
    /// which reaches data symbols such as type objects that DllImport cannot.
    /// </summary>
    static readonly IntPtr Library = NativeLibrary.Load(Lib);

    /// <summary>
    /// CPython's rich-comparison op codes as passed to tp_richcompare; Py_EQ and Py_NE are not
    /// declared.
    /// </summary>
    public const int Py_LT = 0, Py_LE = 1, Py_GT = 4, Py_GE = 5;
    public const int Py_eval_input = 258;

    // PyFloat_Type, PyLong_Type and _Py_NotImplementedStruct are exported objects: their address is the reference.
    public static BorrowedReference PyFloatType => new(NativeLibrary.GetExport(Library, "PyFloat_Type"));
    /// <summary>
    /// The PyObject constructor takes its own reference, so each read of this property yields an
    /// owned object that must be stolen or disposed.
    /// </summary>
    public static PyObject PyNotImplemented => new(new BorrowedReference(NativeLibrary.GetExport(Library, "_Py_NotImplementedStruct")));

    /// <summary>An exception type; PyExc_* are exported pointers to read.</summary>
    public static BorrowedReference PyExc(string name) => new(*(IntPtr*)NativeLibrary.GetExport(Library, "PyExc_" + name));

    /// <summary>ob_type, which follows ob_refcnt in every object's header.</summary>
    public static BorrowedReference PyObject_TYPE(BorrowedReference ob) => new(((IntPtr*)ob.Pointer)[1]);

    /// <summary>
    /// A subtype check, so int subclasses such as bool also pass.
    /// </summary>
    public static bool PyInt_Check(BorrowedReference ob) => PyObject_TypeCheck(ob, new(NativeLibrary.GetExport(Library, "PyLong_Type")));

    public static bool PyObject_TypeCheck(BorrowedReference ob, BorrowedReference type) => PyType_IsSubtype(PyObject_TYPE(ob), type) != 0;

    /// <summary>The int's value; null on overflow, with Python's error left pending.</summary>
    public static long? PyLong_AsLongLong(BorrowedReference ob)
    {
        // -1 is also a real value, so it only means failure when an error is pending: the int -1
        // returns -1, while 2**63 returns -1 with OverflowError set and so gives null.
        long value = AsLongLong(ob);
        return value == -1 && Exceptions.ErrorOccurred() ? null : value;
    }

    /// <summary>A str's text as UTF-16, held by temp (a bytes object) until temp is disposed.</summary>
    public static ReadOnlySpan<char> GetManagedSpan(BorrowedReference str, out NewReference temp)
    {
        // "surrogatepass" keeps lone surrogates as their code units instead of raising, and
        // "utf-16-le" writes no byte order mark, so the byte count halves to the char count: "ab"
        // gives 4 bytes and 2 chars.
        temp = PyUnicode_AsEncodedString(str, "utf-16-le", "surrogatepass");
        // The span points into temp's buffer and is valid only while temp is alive.
        return new((void*)PyBytes_AsString(temp.Borrow()), (int)PyBytes_Size(temp.Borrow()) / 2);
    }

    /// <summary>Python's str() of an object.</summary>
    public static string Str(BorrowedReference ob)
    {
        using NewReference text = PyObject_Str(ob);
        // PyObject_Str returns null when __str__ raises; that pending error becomes a
        // PythonException.
        if (text.IsNull())
            throw PythonException.ThrowLastAsClrException();
        // The string constructor copies the span, which must happen before temp is disposed and
        // its buffer freed.
        string result = new(GetManagedSpan(text.Borrow(), out NewReference temp));
        temp.Dispose();
        return result;
    }

    [DllImport(Lib)] public static extern void Py_InitializeEx(int initsigs);
    /// <summary>
    /// Releases the GIL; the returned thread state must go back to PyEval_RestoreThread on the same
    /// thread.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr PyEval_SaveThread();
    [DllImport(Lib)] public static extern void PyEval_RestoreThread(IntPtr tstate);
    /// <summary>
    /// Each Ensure must be matched by one Release with its state, in reverse order when nested.
    /// </summary>
    [DllImport(Lib)] public static extern int PyGILState_Ensure();
    [DllImport(Lib)] public static extern void PyGILState_Release(int state);
    [DllImport(Lib)] public static extern void Py_IncRef(BorrowedReference ob);
    [DllImport(Lib)] public static extern void Py_DecRef(BorrowedReference ob);
    [DllImport(Lib)] static extern int PyType_IsSubtype(BorrowedReference a, BorrowedReference b);
    [DllImport(Lib)] public static extern BorrowedReference PyType_FromSpec(ClassManager.TypeSpec* spec);
    [DllImport(Lib)] public static extern NewReference PyType_GenericAlloc(BorrowedReference type, nint items);
    [DllImport(Lib)] public static extern void PyObject_Free(BorrowedReference ob);
    [DllImport(Lib)] public static extern double PyFloat_AsDouble(BorrowedReference ob);
    [DllImport(Lib)] public static extern NewReference PyFloat_FromDouble(double value);
    [DllImport(Lib)] public static extern NewReference PyLong_FromLongLong(long value);
    [DllImport(Lib)] public static extern NewReference PyLong_FromString(string text, IntPtr end, int radix);
    /// <summary>
    /// Kept private so callers go through PyLong_AsLongLong's pending-error check.
    /// </summary>
    [DllImport(Lib, EntryPoint = "PyLong_AsLongLong")] static extern long AsLongLong(BorrowedReference ob);
    [DllImport(Lib)] public static extern NewReference PyBool_FromLong(long value);
    [DllImport(Lib)] public static extern NewReference PyNumber_Long(BorrowedReference ob);
    [DllImport(Lib)] public static extern int PyObject_HasAttrString(BorrowedReference ob, string name);
    [DllImport(Lib)] public static extern NewReference PyObject_GetAttrString(BorrowedReference ob, string name);
    [DllImport(Lib)] public static extern NewReference PyObject_Str(BorrowedReference ob);
    [DllImport(Lib)] static extern NewReference PyUnicode_AsEncodedString(BorrowedReference str, string encoding, string errors);
    [DllImport(Lib)] static extern IntPtr PyBytes_AsString(BorrowedReference bytes);
    [DllImport(Lib)] static extern nint PyBytes_Size(BorrowedReference bytes);
    [DllImport(Lib)] public static extern NewReference PyDict_New();
    [DllImport(Lib)] public static extern int PyDict_SetItemString(BorrowedReference dict, string key, BorrowedReference item);
    [DllImport(Lib)] public static extern NewReference PyRun_String(string code, int start, BorrowedReference globals, BorrowedReference locals);
    [DllImport(Lib)] public static extern BorrowedReference PyErr_Occurred();
    [DllImport(Lib)] public static extern void PyErr_SetString(BorrowedReference type, string message);
    [DllImport(Lib)] public static extern void PyErr_Clear();
    /// <summary>
    /// Clears the error indicator and hands the caller ownership of the three references, any of
    /// which may be null.
    /// </summary>
    [DllImport(Lib)] public static extern void PyErr_Fetch(out IntPtr type, out IntPtr value, out IntPtr traceback);
    [DllImport(Lib)] public static extern void PyErr_NormalizeException(ref IntPtr type, ref IntPtr value, ref IntPtr traceback);
    /// <summary>
    /// Steals the three references and makes them the pending error again.
    /// </summary>
    [DllImport(Lib)] public static extern void PyErr_Restore(IntPtr type, IntPtr value, IntPtr traceback);
}
