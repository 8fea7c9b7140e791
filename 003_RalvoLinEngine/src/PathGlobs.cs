using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace RalvoLin.Engine;

/// <summary>
/// Expands a path with `*`/`?` wildcards without ever touching directories a pattern does not mention.
/// </summary>
public static class PathGlobs
{
    /// <summary>
    /// Yields every existing path matching <paramref name="pattern"/>. The part before the first
    /// wildcard is plain path walking, so a rule like <c>Sims 4\*\CachePurge*.cache</c> enumerates
    /// only the numeric world folders rather than scanning the whole install directory tree.
    /// </summary>
    public static IEnumerable<string> Expand(string pattern)
    {
        // Forward slashes become backslashes first so the split below and the per-segment split in
        // Walk see a single separator.
        pattern = pattern.Replace('/', '\\');
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            { yield return pattern; yield break; }

        // The last separator before the first wildcard divides the literal prefix from the pattern
        // segments; for "a\b\c*\d.txt" split lands after "b", giving directory "a\b" and remainder
        // "c*\d.txt".
        int wildcard = pattern.IndexOfAny(['*', '?']);
        int split = pattern.LastIndexOf('\\', wildcard);

        // With no separator before the wildcard the whole pattern is relative to the current
        // directory.
        string directory = split < 0 ? "." : pattern[..split];
        string remainder = split < 0 ? pattern : pattern[(split + 1)..];

        foreach (string path in Walk(directory, remainder.Split('\\')))
            yield return path;
    }

    /// <summary>
    /// Recursively resolves the remaining pattern segments. Nothing matched by a wildcard is
    /// followed through a reparse point, so a junction or symlink encountered mid-walk is picked up
    /// at most as a final match and never descended into.
    /// </summary>
    private static IEnumerable<string> Walk(string directory, string[] segments)
    {
        // An empty segment comes from a trailing backslash, so the directory reached so far is the
        // match.
        if (segments.Length == 0 || segments[0].Length == 0)
            { yield return directory; yield break; }
        // Checked only once segments remain, so a final literal or wildcard path is never stat'd
        // here.
        if (!Directory.Exists(directory)) yield break;

        string head = segments[0];
        string[] tail = segments.Length == 1 ? [] : segments[1..];

        if (head.Contains('*') || head.Contains('?'))
        {
            foreach (NativeFind.Item entry in NativeFind.Enumerate(directory))
            {
                if (!IsMatch(entry.Name, head)) continue;
                string path = Path.Combine(directory, entry.Name);
                if (tail.Length == 0)
                    yield return path;
                else if (entry.IsDirectory && !entry.IsReparse)
                    foreach (string match in Walk(path, tail)) yield return match;
            }
        }
        else
        {
            // Literal segments skip enumeration entirely; the existence check happens on the next
            // recursion step.
            string path = Path.Combine(directory, head);
            if (tail.Length == 0)
                yield return path;
            else
                foreach (string match in Walk(path, tail)) yield return match;
        }
    }

    /// <summary>
    /// Case-insensitive wildcard match where `*` spans any run of characters and `?` a single one.
    /// </summary>
    public static bool IsMatch(string name, string pattern)
    {
        // Escaping first turns * and ? into \* and \?, so only those wildcards become regex tokens
        // and every other character matches literally.
        string regex = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
    }
}
