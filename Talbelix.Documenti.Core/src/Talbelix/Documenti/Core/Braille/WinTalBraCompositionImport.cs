/*
 * Bundles an imported composition model with its source SHA-256 and a summary.
 */
using Talbelix.Documenti.Core;
namespace Talbelix.Documenti.Core.Braille;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record WinTalBraCompositionImport(BrailleCompositionModel Model,string SourceSha256,string Summary);
