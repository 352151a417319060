/*
 * Decides whether an absolute link string is acceptable even when Uri rejects its original form as
 * not well formed. For http, https and mailto it copies the text up to the end of the authority
 * unchanged, swaps each percent escape after that point for a three-letter placeholder, and parses
 * the result again. The string passes only if this probe is well formed and keeps the parsed Uri's
 * scheme, authority and user info.
 */
using System.Text;

namespace CompoundFile;

internal static class UriStringValidator
{
    // Preserve strict round-trip validation for ordinary Uri primitives, including Uri-reserved '%' bytes.
    internal static bool IsValidLinkUri(string candidate, Uri uri)
    {
        if (uri.IsWellFormedOriginalString())
        {
            return true;
        }
        int schemeSeparator = candidate.IndexOf(':');
        int authorityEnd;
        if (uri.Scheme is "http" or "https")
        {
            if (schemeSeparator < 0
                || !candidate.AsSpan(schemeSeparator + 1).StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }
            // Skips the "//" after the colon, so the authority ends at the first '/', '?' or '#';
            // a link with none of them returns false below.
            authorityEnd = candidate.IndexOfAny(['/', '?', '#'], schemeSeparator + 3);
        }
        else if (uri.Scheme == "mailto")
        {
            // For mailto only the query after '?' is probed, so a mailto with no '?' is rejected.
            authorityEnd = candidate.IndexOf('?', schemeSeparator + 1);
        }
        else
        {
            return false;
        }
        if (authorityEnd < 0)
        {
            return false;
        }
        StringBuilder probe = new(candidate.Length);
        _ = probe.Append(candidate.AsSpan(0, authorityEnd));
        bool hasAbsentState = false;
        for (int i = authorityEnd; i < candidate.Length; i++)
        {
            if (candidate[i] != '%')
            {
                _ = probe.Append(candidate[i]);
                continue;
            }
            // Uri normalises RFC 3986 percent-hex letters; otherwise the full round trip cannot pass.
            if (i + 2 >= candidate.Length || !Uri.IsHexDigit(candidate[i + 1]) || !Uri.IsHexDigit(candidate[i + 2]))
            {
                return false;
            }
            // Each valid %XX becomes three letters, so the probe's length matches the candidate's.
            _ = probe.Append("aaa");
            i += 2;
            hasAbsentState = true;
        }
        // A string that failed the first check but had no escape to replace is rejected.
        return hasAbsentState && Uri.TryCreate(probe.ToString(), UriKind.Absolute, out Uri? probeUri)
            && probeUri.IsWellFormedOriginalString()
            && probeUri.Scheme == uri.Scheme
            && probeUri.Authority == uri.Authority
            && probeUri.UserInfo == uri.UserInfo;
    }
}
