using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Talbelix.Documenti.Core.Audio;

/// <summary>Informazioni su un file WAV PCM.</summary>
public sealed record PcmWaveInfo(int Channels, int SamplesPerSecond, int BitsPerSample, long DataBytes, TimeSpan Duration);
