/*
 * Turns plain text into speech audio files by driving SAPI COM objects through late-bound dynamic
 * calls. Voice listing and each export run inside StaWorker.Run. ExportWav configures a voice with
 * Configure and rewrites the text with ApplyPronunciations. It then speaks into a temporary WAV,
 * polling for the size limit and cancellation, checks the resulting format and moves the file into
 * place. ExportMp3Async chains that WAV export with NAudio's Media Foundation encoder. Every COM
 * object made by Create is freed with Release in a finally block.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Talbelix.Documenti.Core.Audio;

namespace Talbelix.Documenti.Windows.Media;

/// <summary>Sintesi locale e sincrona di testo puro tramite SAPI 5, eseguita su thread STA dedicato.</summary>
public static class SapiAudioService
{
    /// <summary>Massimo esplicito di caratteri da esportare in una singola operazione audio.</summary>
    public const int MaximumCharacters = 2_000_000;
    /// <summary>
    /// The 512 MiB cap (536,870,912 bytes) is enforced twice: on the partial file while speech
    /// runs, and again after the stream is closed.
    /// </summary>
    private const long MaximumWavBytes = 512L * 1024L * 1024L;

    /// <summary>Restituisce le voci SAPI installate sull’utente corrente, con identificativi per la persistenza.</summary>
    public static Task<IReadOnlyList<SpeechVoiceInfo>> GetVoicesAsync() => StaWorker.Run(() =>
    {
        // These are declared outside the try so the finally block can release whichever objects
        // were created before a failure.
        object? voices = null;
        object? collection = null;
        try
        {
            voices = Create("SAPI.SpVoice");
            dynamic dynamicVoices = voices!;
            collection = dynamicVoices.GetVoices();
            dynamic dynamicCollection = collection!;
            var result = new List<SpeechVoiceInfo>();
            for (int index = 0; index < (int)dynamicCollection.Count; index++)
            {
                object? token = null;
                try
                {
                    // Each token is released in its own finally right after its Id and description
                    // are read, so at most one token is held at a time.
                    token = dynamicCollection.Item(index);
                    dynamic dynamicToken = token!;
                    result.Add(new((string)dynamicToken.Id, (string)dynamicToken.GetDescription()));
                }
                finally { Release(token); }
            }
            return (IReadOnlyList<SpeechVoiceInfo>)result;
        }
        finally { Release(collection); Release(voices); }
    });

    /// <summary>
    /// The text length is checked before the rules, so oversized text is rejected even when the
    /// dictionary is empty.
    /// </summary>
    public static string ApplyPronunciations(string text, AudioOptions options)
    {
        if (text.Length > MaximumCharacters)
            throw new InvalidDataException("Il testo supera due milioni di caratteri.");
        var rules = options.Pronunciations ?? Array.Empty<PronunciationRule>();
        if (rules.Count > 1000) throw new InvalidDataException("Il dizionario ammette al massimo mille pronunce.");
        // Null rules and null parts are rejected here first, so the loop below can read Length
        // without a null check.
        if (rules.Any(r => r is null || r.Written is null || r.Spoken is null
            || r.Written.IndexOfAny(['\r', '\n', '=']) >= 0 || r.Spoken.IndexOfAny(['\r', '\n']) >= 0))
            throw new InvalidDataException("Il dizionario contiene una regola nulla o con caratteri di separazione non ammessi.");
        foreach (var rule in rules)
            if (string.IsNullOrWhiteSpace(rule.Written) || rule.Written.Length > 200 || rule.Spoken.Length > 500)
                throw new InvalidDataException("Una regola di pronuncia è vuota o troppo lunga.");
        if (rules.Count == 0) return text;
        // The invariant ignore-case comparer makes "Euro" and "euro" duplicates. It also lets a
        // match in any casing find its rule.
        var substitutions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var rule in rules)
            if (!substitutions.TryAdd(rule.Written, rule.Spoken))
                throw new InvalidDataException("Il dizionario contiene una parola ripetuta.");
        // The lookarounds forbid an adjacent letter, digit or underscore, so a rule for "re"
        // leaves "are" alone. The longest alternatives come first, so "New York" wins over "New"
        // at the same position.
        string pattern = @"(?<![\p{L}\p{N}_])(?:" + string.Join('|',
            rules.OrderByDescending(r => r.Written.Length).Select(r => Regex.Escape(r.Written))) + @")(?![\p{L}\p{N}_])";
        // The one-second timeout raises RegexMatchTimeoutException when matching runs too long.
        text = Regex.Replace(text, pattern,
            match => substitutions[match.Value], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
        // A substitution can lengthen the text; for example, a one-character word mapped to 500
        // characters adds 499 per occurrence.
        if (text.Length > MaximumCharacters) throw new InvalidDataException("Il dizionario espande il testo oltre il limite consentito.");
        return text;
    }

    /// <summary>
    /// Both ranges are validated before anything is set, so an invalid Rate or Volume leaves the
    /// instance untouched. An empty VoiceId keeps the current voice.
    /// </summary>
    public static void Configure(object instance, AudioOptions options)
    {
        if (options.Rate is < -10 or > 10 || options.Volume is < 0 or > 100)
            throw new InvalidDataException("Velocità o volume vocale fuori intervallo.");
        dynamic dynamic = instance;
        dynamic.Rate = options.Rate;
        dynamic.Volume = options.Volume;
        if (string.IsNullOrEmpty(options.VoiceId)) return;
        object? voices = null;
        try
        {
            voices = ((dynamic)instance).GetVoices();
            dynamic collection = voices!;
            for (int index = 0; index < (int)collection.Count; index++)
            {
                object? token = null;
                try
                {
                    token = collection.Item(index);
                    // A continue here still runs the finally block, releasing each token that does
                    // not match.
                    if ((string)((dynamic)token!).Id != options.VoiceId) continue;
                    ((dynamic)instance).Voice = token;
                    return;
                }
                finally { Release(token); }
            }
            // Reached only when no installed voice Id equals VoiceId exactly (ordinal comparison).
            throw new InvalidOperationException("La voce selezionata non è più disponibile. Scegliere una voce installata.");
        }
        finally { Release(voices); }
    }

    /// <summary>Esporta il testo in WAV 22,05 kHz mono 16 bit tramite scrittura atomica da file temporaneo.</summary>
    public static Task ExportWavAsync(string text, string destination, AudioOptions options,
        CancellationToken cancellationToken = default, bool overwrite = false) => StaWorker.Run(() =>
    {
        ExportWav(text, destination, options, cancellationToken, overwrite);
        return true;
    }, cancellationToken);

    private static void ExportWav(string text, string destination, AudioOptions options,
        CancellationToken cancellationToken, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Nessun testo da esportare in audio.");
        // The temporary file sits in the destination's own directory, so the final File.Move stays
        // within that directory.
        destination = Path.GetFullPath(destination);
        if (!Path.GetExtension(destination).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("L’audio PCM richiede l’estensione .wav.");
        if (File.Exists(destination) && !overwrite) throw new IOException("Il file di destinazione esiste già.");
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".talbelix-audio-" + Guid.NewGuid().ToString("N") + ".wav");
        object? voice = null;
        object? stream = null;
        object? format = null;
        // Tracks whether the finally block must still close the stream after a failure partway
        // through.
        bool streamOpened = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            voice = Create("SAPI.SpVoice");
            stream = Create("SAPI.SpFileStream");
            format = Create("SAPI.SpAudioFormat");
            dynamic dynamicVoice = voice!;
            dynamic dynamicStream = stream!;
            dynamic dynamicFormat = format!;
            // Rate, volume and voice are applied before the output stream is attached and speech
            // starts.
            Configure(voice!, options);
            dynamicFormat.Type = 22; // SAFT22kHz16BitMono
            dynamicStream.Format = dynamicFormat;
            dynamicStream.Open(temporary, 3, false); // SSFMCreateForWrite
            streamOpened = true;
            dynamicVoice.AudioOutputStream = dynamicStream;
            dynamicVoice.Speak(ApplyPronunciations(text, options), 17); // SVSFIsNotXML | SVSFlagsAsync
            // WaitUntilDone(100) returns false while speech continues, so both checks below run
            // about every 100 ms.
            while (!dynamicVoice.WaitUntilDone(100))
            {
                if (File.Exists(temporary) && new FileInfo(temporary).Length > MaximumWavBytes)
                {
                    dynamicVoice.Speak("", 18); // SVSFPurgeBeforeSpeak | SVSFIsNotXML: interrupts the running prompt
                    throw new InvalidDataException("L’audio supera il limite di 512 megabyte per singolo WAV. Esportare una selezione più breve.");
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    dynamicVoice.Speak("", 18);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            // Cancellation that arrives just as speech finishes still stops the export before
            // anything is committed.
            cancellationToken.ThrowIfCancellationRequested();
            // The stream is closed before its size and header are read, and the flag is cleared so
            // the finally block does not close it again.
            dynamicStream.Close();
            streamOpened = false;
            if (new FileInfo(temporary).Length > MaximumWavBytes)
                throw new InvalidDataException("Il WAV supera il limite di 512 megabyte.");
            // The header must match the requested format before the file is published.
            var wav = Daisy202Builder.ReadPcmWave(temporary);
            if (wav.Channels != 1 || wav.SamplesPerSecond != 22_050 || wav.BitsPerSample != 16)
                throw new InvalidDataException("La voce non ha prodotto il formato PCM 22050 Hz, 16 bit, mono richiesto.");
            File.Move(temporary, destination, overwrite);
        }
        finally
        {
            if (streamOpened && stream is not null)
            {
                // A COMException from Close is swallowed so that release and deletion still
                // happen.
                try { ((dynamic)stream).Close(); } catch (COMException) { }
            }
            Release(format); Release(stream); Release(voice);
            // After a successful move, the temporary path no longer exists, so this deletes only
            // leftovers from failures.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Esporta in MP3 passando per un WAV temporaneo e il codificatore Media Foundation di Windows.</summary>
    public static async Task ExportMp3Async(string text, string destination, AudioOptions options,
        CancellationToken cancellationToken = default, bool overwrite = false)
    {
        // The extension and existence checks run before any synthesis, so a bad destination fails
        // fast.
        if (!Path.GetExtension(destination).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("L’esportazione MP3 richiede l’estensione .mp3.");
        if (File.Exists(destination) && !overwrite)
            throw new IOException("Il file MP3 esiste già.");
        string directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
        string temporaryWav = Path.Combine(directory, ".talbelix-mp3-" + Guid.NewGuid().ToString("N") + ".wav");
        string temporaryMp3 = Path.ChangeExtension(temporaryWav, ".mp3");
        try
        {
            // The overwrite flag is false because the temporary name contains a fresh GUID.
            await ExportWavAsync(text, temporaryWav, options, cancellationToken, overwrite: false);
            await StaWorker.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Startup and Shutdown are paired, with Shutdown in the finally block so it runs
                // even when encoding throws.
                NAudio.MediaFoundation.MediaFoundationApi.Startup();
                try
                {
                    using var reader = new NAudio.Wave.WaveFileReader(temporaryWav);
                    // 128,000 is the target bitrate in bits per second.
                    NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(reader, temporaryMp3, 128_000);
                    // Reopening the output and requiring a positive duration catches an encoder
                    // run that produced no playable audio.
                    using var mp3 = new NAudio.Wave.Mp3FileReader(temporaryMp3);
                    if (mp3.TotalTime <= TimeSpan.Zero)
                        throw new InvalidDataException("L’encoder non ha prodotto un MP3 leggibile.");
                }
                finally { NAudio.MediaFoundation.MediaFoundationApi.Shutdown(); }
                cancellationToken.ThrowIfCancellationRequested();
                // The move happens only after the encoder has shut down and cancellation has been
                // checked again.
                File.Move(temporaryMp3, destination, overwrite);
                return true;
            }, cancellationToken);
        }
        finally
        {
            // Both temporaries are removed on any outcome; after success the MP3 has already been
            // moved away.
            if (File.Exists(temporaryWav)) File.Delete(temporaryWav);
            if (File.Exists(temporaryMp3)) File.Delete(temporaryMp3);
        }
    }

    /// <summary>
    /// Fails with distinct messages when the ProgID is not registered or activation returns null.
    /// </summary>
    private static object Create(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId)
            ?? throw new InvalidOperationException("Componente Windows assente: " + progId))
        ?? throw new InvalidOperationException("Inizializzazione non riuscita: " + progId);

    /// <summary>
    /// Null and non-COM objects are ignored; for COM objects, FinalReleaseComObject drops every
    /// runtime reference at once.
    /// </summary>
    private static void Release(object? instance)
    {
        if (instance is not null && Marshal.IsComObject(instance)) Marshal.FinalReleaseComObject(instance);
    }
}
