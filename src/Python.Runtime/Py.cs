namespace Python.Runtime;

/// <summary>Access to the running interpreter.</summary>
static class Py
{
    /// <summary>Holds the GIL until disposed; works from any thread, and nested.</summary>
    public static GILState GIL() => new(Runtime.PyGILState_Ensure());

    public readonly struct GILState(int state) : IDisposable
    {
        public void Dispose() => Runtime.PyGILState_Release(state);
    }
}
