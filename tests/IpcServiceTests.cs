/*
 * Checks that IpcService.EmitEventToTauri writes to standard output a prefixed JSON line holding
 * the event name, the payload and the connection id passed to its constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace TelsaRo.RdpSidecar.Tests;

public class IpcServiceTests
{
    [Fact]
    public void EmitEventToTauriWritesPrefixedJsonLine()
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            new IpcService("conn-7").EmitEventToTauri("KEYBOARD_HOOK_CHANGED", new { enabled = true });
        }
        finally
        {
            Console.SetOut(previous);
        }

        const string prefix = "[telsaro::event] ";
        // Single fails unless exactly one line has the prefix, so other output is ignored, and
        // TrimEnd drops the \r that Windows line ends leave.
        var line = output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Single(l => l.StartsWith(prefix));
        using var doc = JsonDocument.Parse(line.Substring(prefix.Length));
        var root = doc.RootElement;
        Assert.Equal("KEYBOARD_HOOK_CHANGED", root.GetProperty("event_name").GetString());
        Assert.True(root.GetProperty("payload").GetProperty("enabled").GetBoolean());
        Assert.Equal("conn-7", root.GetProperty("connection_id").GetString());
    }
}
