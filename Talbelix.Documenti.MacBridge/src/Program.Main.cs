/*
 * Runs one bridge request: either hands off to pipe serving or reads a single JSON request from
 * standard input, answers it as JSON and sets the exit code. Handle installs the request's braille
 * runtime profile around dispatch and restores the earlier one afterwards. ChordOracle replays a
 * recorded trace of key events through a fresh chord machine and reports the typed text along with
 * any chord still pending.
 */
using System.IO;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

internal static partial class Program
{
    private static object ChordOracle(Request r)
    {
        // Any Command other than "eight" yields six-dot input, and any Caption other than
        // "simultaneous" selects accumulate-and-confirm mode.
        var machine = new BrailleChordInput
        {
            EightDots = r.Command == "eight",
            Mode = r.Caption == "simultaneous"
                ? BrailleChordMode.Simultaneous : BrailleChordMode.AccumulateAndConfirm
        };
        var output = "";
        var events = r.ChordEvents ?? Array.Empty<MacChordEvent>();
        // A trace of 10001 or more events is rejected before any of them is replayed.
        if (events.Length > 10000)
        {
            throw new InvalidDataException("Traccia accordi oltre limite.");
        }

        foreach (var item in events)
        {
            switch (item.Command)
            {
                case "press":
                    machine.PressDot(item.Dot);
                    break;
                case "release":
                    // Only a non-null result from a release is appended, so releases that complete
                    // no chord add nothing.
                    if (machine.ReleaseDot(item.Dot) is { } released)
                    {
                        output += released;
                    }
                    break;
                case "confirm":
                    output += machine.Confirm();
                    break;
                case "cancel":
                    machine.Cancel();
                    break;
                case "blur":
                    machine.ReleaseHeldKeys();
                    break;
                default:
                    // One unknown command aborts the whole trace, and Main reports it as an error
                    // response.
                    throw new InvalidDataException("Evento accordo non valido.");
            }
        }
        return new
        {
            Ok = true,
            Result = new
            {
                Text = output,
                machine.PendingMask,
                machine.PendingDescription
            }
        };
    }

    private static int Main(string[] args)
    {
        // Only exactly one argument equal to "--serve-pipe" selects pipe mode.
        if (args.Length == 1 && args[0] == "--serve-pipe")
        {
            return ServePipe();
        }
        try
        {
            using var stdin = Console.OpenStandardInput();
            using var input = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = stdin.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The size is checked before writing, so the buffered request never exceeds Limit.
                if (input.Length + count > Limit)
                {
                    throw new InvalidDataException("Richiesta troppo grande.");
                }
                input.Write(buffer, 0, count);
            }

            var r = JsonSerializer.Deserialize<Request>(input.ToArray(), Json)
                ?? throw new InvalidDataException("Richiesta assente.");
            Console.Write(JsonSerializer.Serialize(Handle(r), Json));
            return 0;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Failures still produce JSON on standard output, paired with exit code 1.
            Console.Write(JsonSerializer.Serialize(
                new { Ok = false, Error = e.Message }, Json));
            return 1;
        }
    }

    private static object Handle(Request r)
    {
        // The runtime profile is per request, not ambient process state.
        var previous = MacBraille.Runtime;
        try
        {
            MacBraille.Runtime = r.RuntimeBrailleConfiguration;
            return HandleOperation(r);
        }
        finally
        {
            // Restoring in finally puts the previous profile back even when the operation throws.
            MacBraille.Runtime = previous;
        }
    }
}
