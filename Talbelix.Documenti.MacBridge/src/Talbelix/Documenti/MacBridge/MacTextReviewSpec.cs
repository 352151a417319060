/*
 * Holds review settings: a mode string, optional replacement rules and boolean switches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Omitted arguments default to mode "find", null rules, Body, Notes and Tables on, and other
/// switches off.
/// </summary>
internal sealed record MacTextReviewSpec(
    string Mode = "find",
    ReplacementRule[]? Rules = null,
    bool Body = true,
    bool Notes = true,
    bool Tables = true,
    bool WholeWords = false,
    bool JoinLines = false,
    bool Dehyphenate = false,
    bool NormalizeSpaces = false);
