/*
 * Helpers for external data: one cuts any text before the first JSON bracket or brace, and another
 * hands a URL to the operating system shell.
 */
using System;
using System.Diagnostics;


namespace ExternalData;

public class EmptyQueueException : Exception
{
    public EmptyQueueException() { }
}

public static class DataTools
{
    // changed to remove trailing whitespace and CR/LF characters
    public static string TrimJSON(string json)
    {
        if (json is null) { return null; }

        var startSquare = json.IndexOf('[');
        var startCurly = json.IndexOf('{');

        int trimStart;

        // The earlier opener wins; if neither exists, trimStart is -1, nothing is cut and only
        // whitespace is trimmed. Example: "data: [1]" gives 6, so the result is "[1]".
        if (startSquare == -1) { trimStart = startCurly; } else if (startCurly == -1) { trimStart = startSquare; } else { trimStart = Math.Min(startSquare, startCurly); }

        if (trimStart > 0) { json = json.Substring(trimStart); }

        return json.Trim();
    }

    public static void StartBrowser(string url)
    {
        var processStartInfo = new ProcessStartInfo
        {
            FileName = url
            , UseShellExecute = true
        };

        // UseShellExecute lets the shell choose the handler, such as the default browser for a web
        // URL.
        Process.Start(processStartInfo);
    }
}
