/*
 * Supplies script-facing numeric protocol methods for a host type T by routing every operation
 * through T's implicit conversion to a built-in number, which ImplicitNumericOps.GetConversion
 * locates. The static constructor picks that conversion and compiles delegates to double and,
 * where exactness is possible, to BigInteger. Each operator turns T into a Number that holds
 * either an exact integer or a double. Binary operators classify the other operand with
 * TryGetOperand and return NotImplemented when it is unusable. Every operator except __float__
 * runs while holding the GIL, and integer results are handed back as long when they fit, otherwise
 * as a script int built from decimal text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Numerics;
using System.Reflection;

namespace Python.Runtime;

/// <summary>Provides numeric protocol operators derived from implicit CLR numeric conversions.</summary>
[Ops]
static class ImplicitNumericOps<T>
{
    static readonly MethodInfo Conversion;
    /// <summary>
    /// True for every conversion target except Single, Double and Decimal; it decides whether
    /// ToNumber yields an exact integer.
    /// </summary>
    static readonly bool IntegralConversion;
    static readonly Func<T, double> ToDouble;
    /// <summary>
    /// Null only for float and double targets, so __int__ falls back to the double path for those.
    /// </summary>
    static readonly Func<T, BigInteger>? ToInteger;
    /// <summary>
    /// When set, two wrapped T instances are ordered by T's own comparer instead of by their
    /// converted numbers.
    /// </summary>
    static readonly bool Comparable;

    static ImplicitNumericOps()
    {
        // Throwing here fails the type initializer, so every later use of ImplicitNumericOps<T>
        // for this T also fails.
        Conversion = ImplicitNumericOps.GetConversion(typeof(T))
                        ?? throw new InvalidOperationException($"{typeof(T)} has no implicit numeric conversion");

        var returnTypeCode = Type.GetTypeCode(Conversion.ReturnType);
        IntegralConversion = returnTypeCode != TypeCode.Single
                          && returnTypeCode != TypeCode.Double
                          && returnTypeCode != TypeCode.Decimal;

        ToDouble = BuildConversion<double>();
        // Decimal stays out of IntegralConversion, so its arithmetic runs on doubles. It still
        // gets a BigInteger delegate, so __int__ does not pass through double.
        ToInteger = IntegralConversion || Conversion.ReturnType == typeof(decimal)
            ? BuildConversion<BigInteger>()
            : null;

        Comparable = typeof(IComparable<T>).IsAssignableFrom(typeof(T))
                  || typeof(IComparable).IsAssignableFrom(typeof(T));
    }

    /// <summary>Converts the CLR value to Python float.</summary>
    [ForbidPythonThreads]
    public static double __float__(T value) => ToDouble(value);

    /// <summary>Converts the CLR value to Python int.</summary>
    [ForbidPythonThreads]
    public static object __int__(T value)
    {
        using (Py.GIL())
        {
            if (ToInteger is not null)
                return ToPython(ToInteger(value));

            double floatValue = ToDouble(value);
            if (double.IsNaN(floatValue))
                throw RaisePython(Exceptions.ValueError, "cannot convert float NaN to integer");
            if (double.IsInfinity(floatValue))
                throw RaisePython(Exceptions.OverflowError, "cannot convert float infinity to integer");

            // The BigInteger constructor drops the fraction toward zero, so 2.9 becomes 2 and -2.9
            // becomes -2.
            return ToPython(new BigInteger(floatValue));
        }
    }

    /// <summary>Computes unary negation.</summary>
    public static object op_UnaryNegation(T value)
    {
        using (Py.GIL())
        {
            Number number = ToNumber(value);
            // Integer negation stays exact: negating long.MinValue gives 2^63, which ToPython
            // returns as a script int because it no longer fits in a long.
            return number.IsInteger ? ToPython(-number.Integer) : -number.Float;
        }
    }

    /// <summary>Computes addition.</summary>
    public static object op_Addition(T a, PyObject b)
        => Arithmetic(a, b, reverse: false, (x, y) => x + y, (x, y) => x + y);

    /// <summary>Computes reflected addition.</summary>
    public static object op_Addition(PyObject a, T b)
        => Arithmetic(b, a, reverse: true, (x, y) => x + y, (x, y) => x + y);

    /// <summary>Computes subtraction.</summary>
    public static object op_Subtraction(T a, PyObject b)
        => Arithmetic(a, b, reverse: false, (x, y) => x - y, (x, y) => x - y);

    /// <summary>Computes reflected subtraction.</summary>
    public static object op_Subtraction(PyObject a, T b)
        => Arithmetic(b, a, reverse: true, (x, y) => x - y, (x, y) => x - y);

    /// <summary>Computes multiplication.</summary>
    public static object op_Multiply(T a, PyObject b)
        => Arithmetic(a, b, reverse: false, (x, y) => x * y, (x, y) => x * y);

    /// <summary>Computes reflected multiplication.</summary>
    public static object op_Multiply(PyObject a, T b)
        => Arithmetic(b, a, reverse: true, (x, y) => x * y, (x, y) => x * y);

    /// <summary>Computes true division.</summary>
    public static object op_Division(T a, PyObject b)
        => Arithmetic(a, b, reverse: false, null, Divide);

    /// <summary>Computes reflected true division.</summary>
    public static object op_Division(PyObject a, T b)
        => Arithmetic(b, a, reverse: true, null, Divide);

    /// <summary>Compares this instance with another value.</summary>
    public static object op_LessThan(T a, PyObject b) => Compare(a, b, Runtime.Py_LT);
    /// <summary>Compares this instance with another value.</summary>
    public static object op_GreaterThan(T a, PyObject b) => Compare(a, b, Runtime.Py_GT);
    /// <summary>Compares this instance with another value.</summary>
    public static object op_LessThanOrEqual(T a, PyObject b) => Compare(a, b, Runtime.Py_LE);
    /// <summary>Compares this instance with another value.</summary>
    public static object op_GreaterThanOrEqual(T a, PyObject b) => Compare(a, b, Runtime.Py_GE);

    /// <summary>
    /// With reverse set, the script operand becomes the left side, so for 10 - x the result is 10
    /// minus x. A null integerOperation forces the float path, which is how 7 / 2 yields 3.5
    /// instead of 3.
    /// </summary>
    static object Arithmetic(
        T self,
        PyObject other,
        bool reverse,
        Func<BigInteger, BigInteger, BigInteger>? integerOperation,
        Func<double, double, double> floatOperation)
    {
        using (Py.GIL())
        {
            if (!TryGetOperand(other, out Number operand))
                return Runtime.PyNotImplemented;

            Number selfNumber = ToNumber(self);
            Number left = reverse ? operand : selfNumber;
            Number right = reverse ? selfNumber : operand;

            // Both sides must be integral for exact arithmetic: 3 + 4 gives long 7, while 3 + 0.5
            // goes through doubles and gives 3.5.
            if (integerOperation is not null && left.IsInteger && right.IsInteger)
                return ToPython(integerOperation(left.Integer, right.Integer));

            return floatOperation(left.AsDouble, right.AsDouble);
        }
    }

    /// <summary>
    /// Only an exactly zero divisor raises; a NaN divisor falls through to ordinary IEEE division.
    /// </summary>
    static double Divide(double dividend, double divisor)
    {
        if (divisor == 0)
            throw RaisePython(Exceptions.ZeroDivisionError, "division by zero");

        return dividend / divisor;
    }

    static object Compare(T self, PyObject other, int op)
    {
        using (Py.GIL())
        {
            int comparison;
            // Only a wrapped T qualifies here; any other operand falls back to numeric comparison.
            if (Comparable && TryGetInstance(other, out T? otherInstance))
                comparison = Comparer<T>.Default.Compare(self, otherInstance);
            else
            {
                if (!TryGetOperand(other, out Number operand))
                    return Runtime.PyNotImplemented;

                Number left = ToNumber(self);
                // If either side is a double, the comparison runs on doubles, and a NaN makes all
                // four operators return false.
                if (!left.IsInteger || !operand.IsInteger)
                {
                    double leftDouble = left.AsDouble;
                    double rightDouble = operand.AsDouble;
                    // Any op other than LT, LE and GT is treated as GE, because only the four
                    // comparison operators call this method.
                    return op == Runtime.Py_LT ? leftDouble < rightDouble
                         : op == Runtime.Py_LE ? leftDouble <= rightDouble
                         : op == Runtime.Py_GT ? leftDouble > rightDouble
                         : leftDouble >= rightDouble;
                }

                // Comparing two integers exactly keeps values above 2^53, which doubles cannot
                // represent distinctly, correctly ordered.
                comparison = left.Integer.CompareTo(operand.Integer);
            }

            return op == Runtime.Py_LT ? comparison < 0
                 : op == Runtime.Py_LE ? comparison <= 0
                 : op == Runtime.Py_GT ? comparison > 0
                 : comparison >= 0;
        }
    }

    /// <summary>
    /// ToInteger is always built when IntegralConversion is true, so the null-forgiving call cannot
    /// hit null.
    /// </summary>
    static Number ToNumber(T value)
        => IntegralConversion ? new(ToInteger!(value)) : new(ToDouble(value));

    /// <summary>
    /// The type pattern rejects wrapped objects of other types and wrapped null instances.
    /// </summary>
    static bool TryGetInstance(PyObject? value, out T instance)
    {
        if (value is not null
            && ManagedType.GetManagedObject(value.Reference) is CLRObject { inst: T typed })
        {
            instance = typed;
            return true;
        }

        instance = default!;
        return false;
    }

    /// <summary>
    /// Checks run in this order: wrapped T, int, float, objects with __index__ (converted through
    /// PyNumber_Long), then objects with only __float__. Any failed path clears the pending error
    /// and returns false, which callers turn into NotImplemented.
    /// </summary>
    static bool TryGetOperand(PyObject? value, out Number number)
    {
        number = default;
        if (value is null)
            return false;

        if (TryGetInstance(value, out T instance))
        {
            number = ToNumber(instance);
            return true;
        }

        BorrowedReference reference = value.Reference;
        if (Runtime.PyInt_Check(reference))
        {
            if (!TryToBigInteger(reference, out BigInteger integer))
                return false;

            number = new(integer);
            return true;
        }

        if (Runtime.PyObject_TypeCheck(reference, Runtime.PyFloatType))
        {
            number = new(Runtime.PyFloat_AsDouble(reference));
            return true;
        }

        if (Runtime.PyObject_HasAttrString(reference, "__index__") != 0)
        {
            using NewReference converted = Runtime.PyNumber_Long(reference);
            if (!converted.IsNull() && TryToBigInteger(converted.Borrow(), out BigInteger integer))
            {
                number = new(integer);
                return true;
            }
        }
        else if (Runtime.PyObject_HasAttrString(reference, "__float__") != 0)
        {
            double doubleValue = Runtime.PyFloat_AsDouble(reference);
            // -1 is the error sentinel and counts as a failure only when an error is actually
            // pending.
            if (doubleValue != -1 || !Exceptions.ErrorOccurred())
            {
                number = new(doubleValue);
                return true;
            }
        }

        // Clears any error left by a failed conversion so it does not surface later as an
        // unrelated exception.
        Exceptions.Clear();
        return false;
    }

    /// <summary>
    /// Takes the fast path when the value fits in a long. Otherwise it clears the error and parses
    /// the object's decimal text, so for example 2**70 still arrives as an exact BigInteger.
    /// </summary>
    static bool TryToBigInteger(BorrowedReference integer, out BigInteger result)
    {
        long? longValue = Runtime.PyLong_AsLongLong(integer);
        if (longValue is { } value)
        {
            result = value;
            return true;
        }

        Exceptions.Clear();
        using NewReference text = Runtime.PyObject_Str(integer);
        if (text.IsNull())
        {
            Exceptions.Clear();
            result = default;
            return false;
        }

        ReadOnlySpan<char> span = Runtime.GetManagedSpan(text.Borrow(), out NewReference temp);
        bool parsed = BigInteger.TryParse(
            span,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out result);
        // temp is released only after TryParse has finished reading the span.
        temp.Dispose();
        return parsed;
    }

    static object ToPython(BigInteger value)
    {
        // 2^63 exceeds long.MaxValue, so it becomes a script int built from the text
        // "9223372036854775808".
        if (value >= long.MinValue && value <= long.MaxValue)
            return (long)value;

        return new PyInt(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Sets the pending script error and then converts it into a CLR exception. Callers write throw
    /// RaisePython(...) so that control flow visibly ends at that point.
    /// </summary>
    static Exception RaisePython(PyObject type, string message)
    {
        Exceptions.SetError(type.Reference, message);
        return PythonException.ThrowLastAsClrException();
    }

    /// <summary>
    /// Compiles a call to Conversion followed by Expression.Convert, for example T to int to
    /// double. This runs once per T, from the static constructor.
    /// </summary>
    static Func<T, TResult> BuildConversion<TResult>()
    {
        ParameterExpression value = Expression.Parameter(typeof(T), "value");
        UnaryExpression result = Expression.Convert(
            Expression.Call(Conversion, value),
            typeof(TResult));
        return Expression.Lambda<Func<T, TResult>>(result, value).Compile();
    }

    /// <summary>
    /// Holds either an exact integer or a double. The default value, assigned by TryGetOperand
    /// before a match, has IsInteger false and Float 0.
    /// </summary>
    readonly struct Number
    {
        public readonly bool IsInteger;
        public readonly BigInteger Integer;
        public readonly double Float;

        public Number(BigInteger value)
        {
            IsInteger = true;
            Integer = value;
        }

        public Number(double value)
        {
            Float = value;
        }

        /// <summary>
        /// Large integers lose precision here, and values beyond the range of double become
        /// infinity.
        /// </summary>
        public double AsDouble => IsInteger ? (double)Integer : Float;
    }
}
