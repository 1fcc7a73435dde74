using System.Reflection;
using System.Runtime.InteropServices;

namespace Python.Runtime;

/// <summary>
/// Makes one Python type for each .NET type handed to Python. An instance holds, after its header,
/// a GCHandle to its CLRObject, which keeps the .NET object alive until Python frees the instance.
/// Where the .NET type has an implicit numeric conversion, the number slots and tp_richcompare call
/// ImplicitNumericOps&lt;T&gt;. Everything here runs holding the GIL, which guards the tables.
/// </summary>
static unsafe class ClassManager
{
    const int HeaderSize = 16;
    const uint Py_TPFLAGS_DEFAULT = 1 << 18, Py_TPFLAGS_DISALLOW_INSTANTIATION = 1 << 7;

    static readonly Dictionary<Type, IntPtr> PythonTypes = [];
    static readonly HashSet<IntPtr> WrapperTypes = [];

    // Slot ids are those of typeslots.h: nb_float, nb_int, nb_negative, nb_add, nb_subtract,
    // nb_multiply, nb_true_divide, tp_richcompare, and below tp_dealloc.
    static readonly TypeSlot[] NumberSlots =
    [
        new(11, (IntPtr)(delegate* unmanaged<BorrowedReference, IntPtr>)&Float),
        new(26, (IntPtr)(delegate* unmanaged<BorrowedReference, IntPtr>)&Int),
        new(30, (IntPtr)(delegate* unmanaged<BorrowedReference, IntPtr>)&Negative),
        new(7, (IntPtr)(delegate* unmanaged<BorrowedReference, BorrowedReference, IntPtr>)&Add),
        new(36, (IntPtr)(delegate* unmanaged<BorrowedReference, BorrowedReference, IntPtr>)&Subtract),
        new(29, (IntPtr)(delegate* unmanaged<BorrowedReference, BorrowedReference, IntPtr>)&Multiply),
        new(37, (IntPtr)(delegate* unmanaged<BorrowedReference, BorrowedReference, IntPtr>)&TrueDivide),
        new(67, (IntPtr)(delegate* unmanaged<BorrowedReference, BorrowedReference, int, IntPtr>)&RichCompare),
    ];

    /// <summary>PyType_Spec.</summary>
    public struct TypeSpec
    {
        public IntPtr Name;
        public int BasicSize, ItemSize;
        public uint Flags;
        public TypeSlot* Slots;
    }

    /// <summary>PyType_Slot.</summary>
    public record struct TypeSlot(int Slot, IntPtr Function);

    public static bool IsWrapper(BorrowedReference ob) => WrapperTypes.Contains(Runtime.PyObject_TYPE(ob).Pointer);

    public static ref IntPtr HandleSlot(BorrowedReference ob) => ref *(IntPtr*)(ob.Pointer + HeaderSize);

    /// <summary>A new Python object that wraps value.</summary>
    public static NewReference Wrap(object value)
    {
        NewReference instance = Runtime.PyType_GenericAlloc(new(GetPythonType(value.GetType())), 0);
        HandleSlot(instance.Borrow()) = GCHandle.ToIntPtr(GCHandle.Alloc(new CLRObject(value)));
        return instance;
    }

    static IntPtr GetPythonType(Type type)
    {
        if (PythonTypes.TryGetValue(type, out IntPtr pythonType))
            return pythonType;

        TypeSlot[] slots = [new(52, (IntPtr)(delegate* unmanaged<BorrowedReference, void>)&Dealloc),
            .. ImplicitNumericOps.GetConversion(type) is null ? [] : NumberSlots, new(0, IntPtr.Zero)];
        fixed (TypeSlot* slotPointer = slots)
        {
            // Never freed: in 3.11 the type keeps pointing at its name.
            var spec = new TypeSpec
            {
                Name = Marshal.StringToCoTaskMemUTF8(type.FullName),
                BasicSize = HeaderSize + IntPtr.Size,
                Flags = Py_TPFLAGS_DEFAULT | Py_TPFLAGS_DISALLOW_INSTANTIATION,
                Slots = slotPointer,
            };
            pythonType = Runtime.PyType_FromSpec(&spec).Pointer;
        }
        PythonTypes[type] = pythonType;
        WrapperTypes.Add(pythonType);
        return pythonType;
    }

    [UnmanagedCallersOnly]
    static void Dealloc(BorrowedReference self)
    {
        GCHandle.FromIntPtr(HandleSlot(self)).Free();
        BorrowedReference type = Runtime.PyObject_TYPE(self);
        Runtime.PyObject_Free(self);
        // Each instance of a heap type holds a reference to its type.
        Runtime.Py_DecRef(type);
    }

    [UnmanagedCallersOnly] static IntPtr Float(BorrowedReference self) => Unary("__float__", self);
    [UnmanagedCallersOnly] static IntPtr Int(BorrowedReference self) => Unary("__int__", self);
    [UnmanagedCallersOnly] static IntPtr Negative(BorrowedReference self) => Unary("op_UnaryNegation", self);
    [UnmanagedCallersOnly] static IntPtr Add(BorrowedReference a, BorrowedReference b) => Binary("op_Addition", a, b);
    [UnmanagedCallersOnly] static IntPtr Subtract(BorrowedReference a, BorrowedReference b) => Binary("op_Subtraction", a, b);
    [UnmanagedCallersOnly] static IntPtr Multiply(BorrowedReference a, BorrowedReference b) => Binary("op_Multiply", a, b);
    [UnmanagedCallersOnly] static IntPtr TrueDivide(BorrowedReference a, BorrowedReference b) => Binary("op_Division", a, b);

    [UnmanagedCallersOnly]
    static IntPtr RichCompare(BorrowedReference self, BorrowedReference other, int op)
    {
        string? name = op switch
        {
            Runtime.Py_LT => "op_LessThan",
            Runtime.Py_GT => "op_GreaterThan",
            Runtime.Py_LE => "op_LessThanOrEqual",
            Runtime.Py_GE => "op_GreaterThanOrEqual",
            _ => null,
        };
        // == and != are left to Python, which then compares identities.
        if (name is null)
            return Runtime.PyNotImplemented.Steal();

        object inst = NumericInstance(self)!;
        return Call(inst.GetType(), name, inst, new PyObject(other));
    }

    static IntPtr Unary(string name, BorrowedReference self)
    {
        object inst = NumericInstance(self)!;
        return Call(inst.GetType(), name, inst);
    }

    /// <summary>
    /// Every wrapper type shares this slot, so Python calls it once whichever side wraps the T.
    /// </summary>
    static IntPtr Binary(string name, BorrowedReference a, BorrowedReference b)
    {
        if (NumericInstance(a) is { } left)
            return Call(left.GetType(), name, left, new PyObject(b));

        object right = NumericInstance(b)!;
        return Call(right.GetType(), name, new PyObject(a), right);
    }

    /// <summary>The wrapped object, where its type has a numeric conversion.</summary>
    static object? NumericInstance(BorrowedReference ob)
        => ManagedType.GetManagedObject(ob) is CLRObject { inst: var inst } && ImplicitNumericOps.GetConversion(inst.GetType()) is not null
            ? inst
            : null;

    /// <summary>
    /// Calls ImplicitNumericOps&lt;T&gt;'s method for these arguments, with the GIL released unless it
    /// forbids that, and returns its result as a new reference; an exception becomes Python's error.
    /// </summary>
    static IntPtr Call(Type type, string name, params object[] args)
    {
        try
        {
            MethodInfo method = typeof(ImplicitNumericOps<>).MakeGenericType(type)
                .GetMethod(name, Array.ConvertAll(args, arg => arg is PyObject ? typeof(PyObject) : type))!;
            bool release = !method.IsDefined(typeof(ForbidPythonThreadsAttribute));
            IntPtr thread = release ? Runtime.PyEval_SaveThread() : IntPtr.Zero;
            object? result;
            try
            {
                result = method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            finally
            {
                if (release)
                    Runtime.PyEval_RestoreThread(thread);
            }

            return result switch
            {
                long integer => Runtime.PyLong_FromLongLong(integer).Steal(),
                double real => Runtime.PyFloat_FromDouble(real).Steal(),
                bool truth => Runtime.PyBool_FromLong(truth ? 1 : 0).Steal(),
                PyObject ob => ob.Steal(),
                _ => throw new InvalidOperationException($"{name} returned {result}"),
            };
        }
        catch (PythonException error)
        {
            error.Restore();
            return IntPtr.Zero;
        }
        catch (Exception error)
        {
            Exceptions.SetError(Exceptions.RuntimeError.Reference, error.Message);
            return IntPtr.Zero;
        }
        finally
        {
            foreach (object arg in args)
                (arg as PyObject)?.Dispose();
        }
    }
}
