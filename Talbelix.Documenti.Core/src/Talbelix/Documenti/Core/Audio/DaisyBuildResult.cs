
namespace Talbelix.Documenti.Core.Audio;

/// <summary>Esito della costruzione di un pacchetto audio DAISY.</summary>
public sealed record DaisyBuildResult(string DirectoryPath, TimeSpan Duration, int AudioSegments, IReadOnlyList<string> Warnings);
