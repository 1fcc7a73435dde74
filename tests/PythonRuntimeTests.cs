/*
 * Evaluates Python expressions over x and y, which are small host records wrapped by PythonEngine,
 * and checks that the number slots route through each record's implicit conversion. Python errors
 * are checked through PythonException messages, and a type with no numeric conversion is checked
 * to have no number protocol. Unless a test passes its own, x is Count(7) and y is Count(3).
 */
using Python.Runtime;
using Xunit;

namespace Tests;

/// <summary>Hands values of small host types to Python expressions through PythonEngine.</summary>
public class PythonRuntimeTests
{
    /// <summary>Converts to long; orders by Rank, so a comparison by its own comparer shows.</summary>
    record Count(long Value, int Rank = 0) : IComparable<Count>
    {
        public static implicit operator long(Count count) => count.Value;
        /// <summary>
        /// Compares only Rank, so in the comparer test Count(7, Rank 1) ranks below Count(3, Rank
        /// 2) even though its value is larger.
        /// </summary>
        public int CompareTo(Count? other) => Rank.CompareTo(other!.Rank);
    }

    record Ratio(double Value)
    {
        public static implicit operator double(Ratio ratio) => ratio.Value;
    }

    /// <summary>
    /// Converts to decimal, so int() can be checked for exactness past what double holds.
    /// </summary>
    record Money(decimal Value)
    {
        public static implicit operator decimal(Money money) => money.Value;
    }

    /// <summary>
    /// Has no implicit numeric operator, so its Python type gets no number slots.
    /// </summary>
    record Label(string Text);

    static string Eval(string expression, object? x = null, object? y = null)
    {
        // Called on every evaluation; a later call returns at once once the engine is up.
        PythonEngine.Initialize();
        var values = new Dictionary<string, object> { ["x"] = x ?? new Count(7), ["y"] = y ?? new Count(3) };
        using PyObject result = PythonEngine.Eval(expression, values);
        // ToString takes the GIL and returns Python's str(), before the using disposes the result.
        return result.ToString();
    }

    static string Error(string expression, object? x = null)
        => Assert.Throws<PythonException>(() => Eval(expression, x)).Message;

    [Fact]
    public void FloatAndInt_ConvertThroughTheImplicitOperator()
    {
        // int() of Ratio(2.5) gives 2, while float() of Count(7) gives 7.0.
        Assert.Equal("(7.0, 7, 2.5, 2)", Eval("(float(x), int(x), float(y), int(y))", y: new Ratio(2.5)));
    }

    [Fact]
    public void Negation()
    {
        Assert.Equal("(-7, -2.5)", Eval("(-x, -y)", y: new Ratio(2.5)));
    }

    [Fact]
    public void Arithmetic_InBothOrders_WithIntsFloatsAndWrappedValues()
    {
        // With x = 7 and y = 3: 10 - x = 3, 14 / x = 2.0 because / is true division, and x + y =
        // 10 when both sides are wrapped.
        Assert.Equal("(8, 8, -3, 3, 3.5, 21, 3.5, 2.0, 10, 4)",
            Eval("(x + 1, 1 + x, x - 10, 10 - x, x * 0.5, 3 * x, x / 2, 14 / x, x + y, x - y)"));
    }

    [Fact]
    public void Comparisons_InBothOrders()
    {
        // 6.5 >= 7 is False, which shows a reflected comparison with a float on the left.
        Assert.Equal("(True, False, True, False, True, False)", Eval("(x < 8, x > 7.5, x <= 7, x >= 8, 8 > x, 6.5 >= x)"));
    }

    [Fact]
    public void IntOfADouble_RaisesForNaNAndInfinity_TruncatesTowardZero_AndADecimalStaysExact()
    {
        Assert.Equal("ValueError: cannot convert float NaN to integer", Error("int(x)", new Ratio(double.NaN)));
        Assert.Equal("OverflowError: cannot convert float infinity to integer", Error("int(x)", new Ratio(double.NegativeInfinity)));
        // Truncation toward zero: -2.9 gives -2, not -3.
        Assert.Equal("-2", Eval("int(x)", new Ratio(-2.9)));
        // decimal.MaxValue is 2^96 - 1; a path through double would round it.
        Assert.Equal("79228162514264337593543950335", Eval("int(x)", new Money(decimal.MaxValue)));
    }

    [Fact]
    public void DivisionByZero_RaisesZeroDivisionError()
    {
        Assert.Equal("ZeroDivisionError: division by zero", Error("x / 0"));
    }

    [Fact]
    public void AnOperandItCannotUse_LeavesPythonsTypeError()
    {
        Assert.StartsWith("TypeError: unsupported operand type(s) for +", Error("x + 'a'"));
        // str's comparison declines, and the wrapper's reflected comparison cannot use a str, so
        // Python raises its own TypeError.
        Assert.StartsWith("TypeError: '<' not supported", Error("'a' < x"));
    }

    [Fact]
    public void ResultsPastLong_StayExact()
    {
        // Negating long.MinValue would overflow a long; the exact result is 2^63.
        Assert.Equal("9223372036854775808", Eval("-x", new Count(long.MinValue)));
        // 2**70 = 1180591620717411303424, so adding 7 gives ...431 and subtracting 7 gives ...417.
        Assert.Equal("(1180591620717411303431, 1180591620717411303417)", Eval("(x + 2**70, 2**70 - x)"));
    }

    [Fact]
    public void TwoWrappedComparableValues_CompareByTheirOwnComparer()
    {
        Assert.Equal("(True, False)", Eval("(x < y, x > y)", new Count(7, Rank: 1), new Count(3, Rank: 2)));
    }

    [Fact]
    public void ObjectsWithIndexOrFloat_WorkAsOperands()
    {
        // The ad hoc object's __index__ returns 5, so x + it = 12; x * y = 7 × 2.5 = 17.5 with
        // both operands wrapped.
        Assert.Equal("(12, 17.5)", Eval("(x + type('I', (), {'__index__': lambda s: 5})(), x * y)", y: new Ratio(2.5)));
    }

    [Fact]
    public void ATypeWithNoNumericConversion_GetsNoNumberProtocol()
    {
        // Without nb_float, float() falls back to Python's own TypeError.
        Assert.StartsWith("TypeError: float() argument must be", Error("float(x)", new Label("a")));
        Assert.StartsWith("TypeError: unsupported operand type(s) for +", Error("x + 1", new Label("a")));
    }
}
