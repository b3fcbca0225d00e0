/*
 * Writes crash reports for unhandled exceptions, or for payloads that are not exceptions, to
 * timestamped UTF-8 text files under the local application data folder. Both public entry points
 * build a plain-text header with the UTC timestamp, source, optional terminating flag and assembly
 * version. They then either walk the exception chain or write the payload's string form, and pass
 * the text to one locked writer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace TorveNia.Services;

internal static class CrashLogService
{
    /// <summary>
    /// Serialises directory creation, file naming and writing across threads that report crashes at
    /// the same time.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static string CrashDirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelmetraManager",
            "crash");

    public static void LogUnhandledException(string source, Exception exception, bool? isTerminating = null)
    {
        try
        {
            WriteCrashLog(BuildCrashLogContent(source, exception, isTerminating));
        }
        catch
        {
            // ignore – logging nesmí shodit app
        }
    }

    public static void LogUnhandledObject(string source, object payload, bool? isTerminating = null)
    {
        try
        {
            // A payload that is not an Exception goes to the string branch, and a null payload is
            // written as "<null>".
            var exception = payload as Exception;
            var content = new StringBuilder();
            content.AppendLine($"TimestampUtc: {DateTime.UtcNow:O}");
            content.AppendLine($"Source: {source}");
            // The IsTerminating line is written only when the caller passes a value, so null
            // leaves it out.
            if (isTerminating is not null)
            {
                content.AppendLine($"IsTerminating: {isTerminating}");
            }

            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            content.AppendLine($"AppVersion: {version}");
            content.AppendLine();

            if (exception is not null)
            {
                AppendException(content, exception, 0);
            }
            else
            {
                content.AppendLine("Unhandled object payload:");
                content.AppendLine(payload?.ToString() ?? "<null>");
            }

            WriteCrashLog(content.ToString());
        }
        catch
        {
            // ignore – logging nesmí shodit app
        }
    }

    private static string BuildCrashLogContent(string source, Exception exception, bool? isTerminating)
    {
        var content = new StringBuilder();
        content.AppendLine($"TimestampUtc: {DateTime.UtcNow:O}");
        content.AppendLine($"Source: {source}");
        if (isTerminating is not null)
        {
            content.AppendLine($"IsTerminating: {isTerminating}");
        }

        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        content.AppendLine($"AppVersion: {version}");
        content.AppendLine();
        AppendException(content, exception, 0);
        return content.ToString();
    }

    private static void AppendException(StringBuilder builder, Exception exception, int level)
    {
        // The level gives the marker depth, so level 2 prints ">> InnerException:".
        builder.AppendLine(level == 0 ? "Exception:" : $"{new string('>', level)} InnerException:");
        builder.AppendLine($"Type: {exception.GetType().FullName}");
        builder.AppendLine($"Message: {exception.Message}");
        builder.AppendLine($"SourceAssembly: {exception.Source ?? "<unknown>"}");
        builder.AppendLine("StackTrace:");
        builder.AppendLine(exception.StackTrace ?? "<no stack trace>");

        // Data is written only when it has entries, one indented "key: value" line each.
        if (exception.Data.Count > 0)
        {
            builder.AppendLine("Data:");
            foreach (object key in exception.Data.Keys)
            {
                builder.AppendLine($"  {key}: {exception.Data[key]}");
            }
        }

        builder.AppendLine();

        // Recursion follows InnerException until it is null, each step one level deeper.
        if (exception.InnerException is not null)
        {
            AppendException(builder, exception.InnerException, level + 1);
        }
    }

    private static void WriteCrashLog(string content)
    {
        lock (SyncRoot)
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // write is harmless.
            Directory.CreateDirectory(CrashDirectoryPath);

            // A UTC time of 14:05:09.123 gives "_140509_123", so two writes in the same
            // millisecond get the same name and the later one replaces the earlier.
            string fileName = $"crash_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.log";
            string fullPath = Path.Combine(CrashDirectoryPath, fileName);
            File.WriteAllText(fullPath, content, Encoding.UTF8);
        }
    }
}
