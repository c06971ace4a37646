/*
 * Parses the newline-delimited JSON messages that a machine-level installation helper writes to a
 * stream, then checks them against the helper's exit code. Read takes lines from Lines and
 * requires each one to be an object with a string Phase. It also enforces order: exactly one
 * "context" message naming the expected account and local app data folder must precede every
 * non-error message, and nothing may follow "complete". Finish accepts only exit code 0 or 3010
 * with context and completion seen and no error, and the complete message's Code must equal that
 * exit code.
 */
using System.Text.Json;

namespace Sysatia.Installation;

internal sealed record MachineReply(JsonElement[] Messages, bool Context, bool Complete, bool Error)
{
    internal static async Task<MachineReply> Read(Stream stream, string ownerSid, string localAppData)
    {
        var messages = new List<JsonElement>();
        bool context = false, complete = false, error = false;
        await foreach (string line in Lines(stream))
        {
            // The cap is checked before parsing, so the seventeenth line throws.
            if (messages.Count >= 16) throw new InvalidDataException("Réponse d'installation trop longue.");
            using JsonDocument document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 4 });
            // Clone is needed because the document is disposed at the end of each iteration.
            JsonElement message = document.RootElement.Clone();
            if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("Phase", out JsonElement phaseValue)
                || phaseValue.ValueKind != JsonValueKind.String) throw new InvalidDataException("Phase d'installation absente.");
            string phase = phaseValue.GetString()!;
            // This is checked after Phase is read, so any line after "complete", even an error, is
            // rejected.
            if (complete) throw new InvalidDataException("Une réponse suit la fin de l'installation.");
            if (phase == "context")
            {
                // A second context message is rejected. The SID is compared ordinally and the
                // folder case-insensitively.
                if (context || !message.TryGetProperty("OwnerSid", out JsonElement sidValue)
                    || sidValue.ValueKind != JsonValueKind.String || sidValue.GetString() != ownerSid
                    || !message.TryGetProperty("LocalAppData", out JsonElement pathValue)
                    || pathValue.ValueKind != JsonValueKind.String
                    || !string.Equals(pathValue.GetString(), localAppData, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Le compte d'installation a changé pendant l'autorisation Windows.");
                context = true;
            }
            else if (phase == "error") error = true;
            else
            {
                // Every other phase, including unknown ones, needs context first, but only
                // "complete" sets the flag.
                if (!context) throw new InvalidDataException("Une réponse précède le compte d'installation.");
                if (phase == "complete") complete = true;
            }
            messages.Add(message);
        }
        return new MachineReply(messages.ToArray(), context, complete, error);
    }

    internal MachineResult Finish(int exitCode)
    {
        // Because && binds tighter than ||, this fails when the exit code is neither 0 nor 3010,
        // or context or completion is missing, or an error was reported. For example, exit 0 with
        // one error message still fails.
        if (exitCode != 0 && exitCode != 3010 || !Context || !Complete || Error)
        {
            IOException cause = new(
                $"L'installation système n'a pas abouti ({exitCode}). " + Errors(Messages));
            throw InstallationDiagnostics.AnnotateNative(
                cause,
                string.Empty,
                exitCode == 0 || exitCode == 3010
                    ? "none"
                    : "machine-helper",
                exitCode);
        }
        // Exactly one match exists, because Complete guarantees one and Read rejects anything
        // after it.
        JsonElement complete = Messages.Single(m => m.GetProperty("Phase").GetString() == "complete");
        // For example, a reply reporting Code 0 when the process exited with 3010 throws.
        if (!complete.TryGetProperty("Code", out JsonElement code)
            || code.ValueKind != JsonValueKind.Number || !code.TryGetInt32(out int completed)
            || completed != exitCode) throw new InvalidDataException("Résultats d'installation contradictoires.");
        return new MachineResult(exitCode, Messages);
    }

    /// <summary>
    /// An error message without a string Message contributes null, which string.Join treats as an
    /// empty entry.
    /// </summary>
    internal static string Errors(JsonElement[] messages) =>
        string.Join(" ", messages.Where(m => m.GetProperty("Phase").GetString() == "error")
            .Select(m => m.TryGetProperty("Message", out JsonElement value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null));

    /// <summary>
    /// Lines end at \n, \r or \r\n. Strict UTF-8 without BOM detection throws on invalid bytes, and
    /// the caller's stream stays open.
    /// </summary>
    private static async IAsyncEnumerable<string> Lines(Stream stream)
    {
        using StreamReader reader = new(
            stream,
            new System.Text.UTF8Encoding(false, true),
            detectEncodingFromByteOrderMarks: false,
            bufferSize: 1024,
            leaveOpen: true);
        char[] buffer = new char[1024];
        System.Text.StringBuilder line = new();
        bool afterCarriageReturn = false;
        int count;
        while ((count = await reader.ReadAsync(buffer, CancellationToken.None)) != 0)
        {
            for (int index = 0; index < count; index++)
            {
                char value = buffer[index];
                // The flag survives buffer refills, so a \r\n split across two reads still counts
                // as one terminator.
                if (afterCarriageReturn)
                {
                    afterCarriageReturn = false;
                    if (value == '\n') continue;
                }
                // Consecutive terminators yield an empty line, which JsonDocument.Parse rejects.
                if (value is '\n' or '\r')
                {
                    yield return line.ToString();
                    line.Clear();
                    afterCarriageReturn = value == '\r';
                    continue;
                }
                // The length is checked before appending, so the 8193rd character of a line
                // throws.
                if (line.Length >= 8192)
                {
                    throw new InvalidDataException("Réponse d'installation trop longue.");
                }
                line.Append(value);
            }
        }
        // A final line without a terminator is still returned, and a trailing terminator adds no
        // empty line.
        if (line.Length != 0)
        {
            yield return line.ToString();
        }
    }
}
