namespace Python.Runtime;

/// <summary>The library's start for its callers.</summary>
public static class PythonEngine
{
    static readonly object Lock = new();
    static bool initialized;

    /// <summary>Loads and starts CPython once, then releases the GIL so that any thread can take it.</summary>
    public static void Initialize()
    {
        lock (Lock)
        {
            if (initialized)
                return;
            // 0 leaves signal handling to .NET.
            Runtime.Py_InitializeEx(0);
            Runtime.PyEval_SaveThread();
            initialized = true;
        }
    }

    /// <summary>Evaluates a Python expression in which each name of values stands for its .NET value.</summary>
    /// <exception cref="PythonException">The expression raised a Python error.</exception>
    public static PyObject Eval(string expression, IDictionary<string, object> values)
    {
        using (Py.GIL())
        {
            using NewReference globals = Runtime.PyDict_New();
            foreach ((string name, object value) in values)
            {
                using NewReference item = value is PyObject ob ? new(ob.Reference) : ClassManager.Wrap(value);
                Runtime.PyDict_SetItemString(globals.Borrow(), name, item.Borrow());
            }

            NewReference result = Runtime.PyRun_String(expression, Runtime.Py_eval_input, globals.Borrow(), globals.Borrow());
            if (result.IsNull())
                throw PythonException.ThrowLastAsClrException();
            return new PyObject(result);
        }
    }
}
