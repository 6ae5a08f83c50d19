using FileServer.Core.Endpoints;
using Microsoft.AspNetCore.Http;

namespace FileServer.Core;

/// <summary>
/// Reconciles two readings of a query string for folder names containing '+'.
///
/// ASP.NET Core decodes a '+' in a query value to a space, while a client that did not
/// percent-encode the character meant a literal '+'. The same query string then names
/// different folders depending on which reading is used.
///
/// Only the path parameter is ever corrected, and only on an absence basis: when the space
/// reading names an existing file or folder it is kept; the literal '+' reading is adopted
/// only when the space reading does not exist and the literal one does.
/// </summary>
internal static class QueryPathCompatibility
{
    /// <summary>
    /// The query text with the path parameter's '+' kept literal (re-encoded as %2B).
    /// Null when the query holds no '+', has no path parameter, or both readings agree.
    /// </summary>
    public static string? StrictReading(HttpRequest request)
    {
        string query = request.QueryString.Value;
        // Without a '+' both readings are identical, so the common case returns early without
        // parsing.
        if (string.IsNullOrEmpty(query) || !query.Contains('+')) return null;

        // Only the path parameter is rewritten; a '+' in any other parameter is left as sent.
        string? raw = RawParameterValue(query, "path");
        if (raw is null) return null;

        string strict;
        // UnescapeDataString leaves '+' as is, which gives the literal-plus reading; a malformed
        // escape abandons the correction.
        try { strict = Uri.UnescapeDataString(raw); }
        catch (UriFormatException) { return null; }

        // The framework's reading turns '+' into a space; equal strings mean there is nothing to
        // correct.
        if (string.Equals(strict, request.Query["path"].ToString(), StringComparison.Ordinal))
            return null;                                      // both readings agree

        // Re-escaping turns each literal '+' into %2B, e.g. "a+b" becomes "a%2Bb", which the
        // framework then decodes as "a+b".
        return ReplaceRawParameter(query, "path", Uri.EscapeDataString(strict));
    }

    /// <summary>
    /// Installs the corrected reading as the request's own query.
    /// </summary>
    public static void Adopt(HttpRequest request, string query)
        => request.QueryString = new QueryString(query);

    /// <summary>
    /// Adopts the literal '+' reading of the path when the space reading names nothing that
    /// exists but the literal one does. Otherwise the query is left untouched.
    /// </summary>
    public static void CorrectByExistence(HttpContext http, ServerContext context)
    {
        string? corrected = StrictReading(http.Request);
        if (corrected is null) return;

        string share = http.Request.Query["share"].ToString();
        // Without a share name neither reading can be checked, so the request is left as sent.
        if (share.Length == 0) return;
        if (Exists(context, share, http.Request.Query["path"].ToString()))
            return;                                       // space reading exists — keep it

        QueryString original = http.Request.QueryString;
        // The corrected query is installed first so Query["path"] re-parses to the literal reading
        // for the check.
        Adopt(http.Request, corrected);
        if (!Exists(context, share, http.Request.Query["path"].ToString()))
            http.Request.QueryString = original;            // neither exists — restore the original
    }

    private static bool Exists(ServerContext context, string share, string path)
    {
        if (!context.Shares.TryResolve(share, path, out _, out string? full)) return false;
        return File.Exists(full) || Directory.Exists(full);
    }

    // The raw (still percent-encoded) value of one named parameter, taken from the unparsed
    // query text so decoding is left to the caller.
    private static string? RawParameterValue(string rawQuery, string name)
    {
        foreach (string pair in rawQuery.TrimStart('?').Split('&'))
        {
            int separator = pair.IndexOf('=');
            if (separator < 0) continue;
            // The name match ignores case and returns only the first match, whereas the
            // replacement below rewrites every match.
            if (pair.AsSpan(0, separator).Equals(name, StringComparison.OrdinalIgnoreCase))
                return pair[(separator + 1)..];
        }
        return null;
    }

    private static string ReplaceRawParameter(string rawQuery, string name, string encodedValue)
    {
        string[] pairs = rawQuery.TrimStart('?').Split('&');
        for (int i = 0; i < pairs.Length; i++)
        {
            int separator = pairs[i].IndexOf('=');
            if (separator < 0) continue;
            if (pairs[i].AsSpan(0, separator).Equals(name, StringComparison.OrdinalIgnoreCase))
                pairs[i] = pairs[i][..separator] + "=" + encodedValue;
        }
        // Pairs without '=' are kept unchanged, and the result always starts with '?', as
        // QueryString requires.
        return "?" + string.Join('&', pairs);
    }
}
