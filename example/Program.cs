using System.Globalization;
using Python.Runtime;

// Binds each name=number argument to a Python name as a .NET value, then evaluates every other
// argument as a Python expression over those names and prints its result or its Python error.
PythonEngine.Initialize();
var values = new Dictionary<string, object>();
foreach (string argument in args)
{
    string[] parts = argument.Split('=', 2);
    if (parts.Length == 2 && parts[0].All(c => char.IsLetterOrDigit(c) || c == '_')
        && double.TryParse(parts[1], CultureInfo.InvariantCulture, out double number))
    {
        values[parts[0]] = long.TryParse(parts[1], CultureInfo.InvariantCulture, out long whole) ? new Whole(whole) : new Real(number);
        continue;
    }

    try
    {
        using PyObject result = PythonEngine.Eval(argument, values);
        Console.WriteLine($"{argument} -> {result}");
    }
    catch (PythonException error)
    {
        Console.WriteLine($"{argument} -> {error.Message}");
    }
}

/// <summary>A whole number, handed to Python through its implicit conversion to long.</summary>
record Whole(long Value)
{
    public static implicit operator long(Whole whole) => whole.Value;
}

/// <summary>Any other number, handed to Python through its implicit conversion to double.</summary>
record Real(double Value)
{
    public static implicit operator double(Real real) => real.Value;
}
