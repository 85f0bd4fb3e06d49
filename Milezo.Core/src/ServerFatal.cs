namespace Milezo.Core;

/// <summary>
/// Tags exceptions the server must not swallow. Outer error boundaries
/// re-throw only tagged exceptions, so every other failure is handled
/// where it arises.
/// </summary>
public static class ServerFatal
{
    private const string Key = "Milezo.ServerFatal";

    public static TException Mark<TException>(TException ex) where TException : Exception
    {
        // The tag lives in Exception.Data, so it stays with this instance through rethrows.
        ex.Data[Key] = true;
        // Returning the same exception allows writing throw ServerFatal.Mark(new ...).
        return ex;
    }

    /// <summary>True when no server frame above may swallow the exception.</summary>
    public static bool IsFatal(Exception ex) => ex.Data.Contains(Key);
}
