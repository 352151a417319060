/*
 * Declares immutable records for an edit request and for drawn shapes made of X/Y points.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

/// <summary>
/// Every parameter has a default, so a bare instance has Command "new" and everything else null.
/// </summary>
internal sealed record MacTactileEdit(string Command = "new", string? SceneJson = null, string? ExpectedSha256 = null, string? ElementId = null, string? Kind = null, Dictionary<string, string>? Values = null);
internal sealed record MacDrawPoint(double X, double Y);
internal sealed record MacDrawShape(string Kind, MacDrawPoint[] Points, double Stroke = 0.5, double Radius = 0, string Text = "");
