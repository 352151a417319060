using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Talbelix.Tests;

/// <summary>Starts the built Mac engine as its users do: one JSON request on standard input, one JSON reply.</summary>
internal static class Engine
{
    public static string Dll { get; } = Locate();

    private static string Locate()
    {
        var configuration = AppContext.BaseDirectory.Replace('\\', '/').Contains("/Release/") ? "Release" : "Debug";
        var obj = Environment.GetEnvironmentVariable("TALBELIX_OBJ");
        string root;
        if (!string.IsNullOrEmpty(obj)) root = Path.Combine(obj, "bin", "Talbelix.Documenti.MacBridge");
        else
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Talbelix.sln"))) dir = dir.Parent;
            root = Path.Combine(dir!.FullName, "Talbelix.Documenti.MacBridge", "bin");
        }
        return Path.Combine(root, configuration, "net10.0", "Talbelix.Documenti.MacBridge.dll");
    }

    /// <summary>Runs the engine with raw standard input and arguments; returns exit code and standard output bytes.</summary>
    public static (int ExitCode, byte[] Output) RunRaw(byte[] input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Dll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("Engine did not answer."); }
        copy.Wait(); error.Wait();
        return (process.ExitCode, output.ToArray());
    }

    /// <summary>Sends one request (an object serialised as JSON, or a JSON string) and parses the reply.</summary>
    public static (int ExitCode, JsonElement Reply) Run(object request)
    {
        var json = request as string ?? JsonSerializer.Serialize(request);
        var (code, output) = RunRaw(Encoding.UTF8.GetBytes(json));
        using var document = JsonDocument.Parse(output);
        return (code, document.RootElement.Clone());
    }
}
