/*
 * Pairs an exit code with an array of JSON message elements.
 */
using System.Text.Json;

namespace Sysatia.Installation;

public sealed record MachineResult(int ExitCode, JsonElement[] Messages);
