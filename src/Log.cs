/*
 * Writes informational lines to standard output and errors to standard error.
 */
namespace T4CLauncher;

public static class Log
{
    public static void Info(string message) => Console.Out.WriteLine(message);

    public static void Err(string message) => Console.Error.WriteLine(message);
}
