using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Starts the built tool as the desktop does: a child process with BLE_RADIOS
// naming a radios file, one command a line in, one event a line out.
internal sealed class Tool : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// GetTempFileName creates an empty file at once; the constructor either fills it or deletes
    /// it, so a missing file stands for Bluetooth being off.
    /// </summary>
    private readonly string radios = Path.GetTempFileName();

    // No radios means Bluetooth is off: BLE_RADIOS names no file.
    public Tool(string radiosText)
    {
        if (radiosText == null) File.Delete(radios);
        else File.WriteAllText(radios, radiosText);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "cytevel-ble.dll")) {
            RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["BLE_RADIOS"] = radios;
        process = Process.Start(start);
    }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    // The lines that come up to and with the first that starts with the text.
    public List<string> Until(string start)
    {
        var lines = new List<string>();
        // The loop reads at least one line, so a line matching the prefix before the call is never
        // seen again; each call only consumes lines after the previous one.
        while (lines.Count == 0 || !lines[lines.Count - 1].StartsWith(start)) {
            var next = process.StandardOutput.ReadLineAsync();
            // A null result means standard output has closed, which is usually an exited tool, and
            // the message lists the lines gathered so far.
            Assert.True(next.Wait(20000) && next.Result != null, "no \"" + start + "\" after: " + string.Join(" | ", lines));
            lines.Add(next.Result);
        }
        return lines;
    }

    public int ExitCode()
    {
        Assert.True(process.WaitForExit(10000));
        return process.ExitCode;
    }

    public void Dispose()
    {
        // Kills a tool still running so that a hung test does not leave a process behind.
        if (!process.HasExited) process.Kill();
        File.Delete(radios);
    }
}

public class ToolTests
{
    /// <summary>
    /// One Meshtastic radio needs PIN 123456 to pair, one is already paired and has no name ("-"),
    /// and one is not a Meshtastic device at all; the second and third fields are address and
    /// signal in dBm.
    /// </summary>
    private const string Radios =
        "F0:9E:9E:12:34:56 -58 Meshtastic_3456 meshtastic pin=123456\n" +
        "D4:D4:DA:AB:CD:EF -71 - meshtastic paired\n" +
        "C0:FF:EE:00:00:01 -80 Fitband\n";

    [Fact]
    public void ScanFindsTheMeshtasticRadios()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("scan 1");
            Assert.Equal(new[] {
                "found F0:9E:9E:12:34:56 -58 Meshtastic_3456",
                "found D4:D4:DA:AB:CD:EF -71 Meshtastic radio",
                "scan end" }, tool.Until("scan end"));
        }
    }

    [Fact]
    public void ScanallLogsEveryDeviceAndFindsTheMeshtasticRadios()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("scanall 1");
            Assert.Equal(new[] {
                "log seen F0:9E:9E:12:34:56 -58  [6ba1b218-15a8-461f-9fa8-5dcae273eafd]",
                "found F0:9E:9E:12:34:56 -58 Meshtastic_3456",
                "log seen D4:D4:DA:AB:CD:EF -71  [6ba1b218-15a8-461f-9fa8-5dcae273eafd]",
                "log seen C0:FF:EE:00:00:01 -80  []",
                "found D4:D4:DA:AB:CD:EF -71 Meshtastic radio",
                "scan end" }, tool.Until("scan end"));
        }
    }

    [Fact]
    public void ScanWithBluetoothOffSaysSo()
    {
        using (var tool = new Tool(null)) {
            tool.Send("scan 1");
            Assert.Equal(new[] { "log Bluetooth scan stopped: is Bluetooth on?", "scan end" }, tool.Until("scan end"));
        }
    }

    [Fact]
    public void PairedListsThePairedRadio()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("paired");
            // The trailing space is where the name goes, since this radio advertises none.
            Assert.Equal(new[] { "paired D4:D4:DA:AB:CD:EF ", "paired end" }, tool.Until("paired end"));
        }
    }

    // A paired radio connects without pairing; forgetting it closes the link.
    [Fact]
    public void ForgetClosesAndUnpairsTheRadio()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("connect D4:D4:DA:AB:CD:EF");
            Assert.DoesNotContain("state pairing", tool.Until("state connected"));
            tool.Send("forget D4:D4:DA:AB:CD:EF");
            Assert.Equal(new[] { "state closed", "log Unpaired: Unpaired" }, tool.Until("log Unpaired"));
            tool.Send("paired");
            Assert.Equal(new[] { "paired end" }, tool.Until("paired end"));
        }
    }

    // A pin no pairing waits for is dropped; the rest answer with a line.
    [Fact]
    public void BadCommandsAnswerWithALine()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("pin 123456");
            tool.Send("hello");
            // The pin line gets no reply, so the first "log" line read here belongs to the unknown
            // command.
            Assert.Equal(new[] { "log Unknown command hello" }, tool.Until("log"));
            // "radio" is not an address, so only the "failed " prefix is checked.
            tool.Send("connect radio");
            Assert.StartsWith("failed ", tool.Until("failed").Last());
        }
    }

    [Fact]
    public void QuitClosesAndExits()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("quit");
            Assert.Equal(new[] { "state closed" }, tool.Until("state closed"));
            Assert.Equal(0, tool.ExitCode());
        }
    }

    [Fact]
    public void ConnectPairsThenWritesReadBackInOrder()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("connect F0:9E:9E:12:34:56");
            tool.Until("pin?");
            tool.Send("pin 123456");
            Assert.Equal("state connected Meshtastic_3456", tool.Until("state connected").Last());
            // Each write raises a fromnum notification before its ok; the reads then return the
            // bytes in write order, lowercased, and "data -" once the queue is empty.
            foreach (var hex in new[] { "0A0B", "ff" }) {
                tool.Send("write " + hex);
                Assert.Equal(new[] { "fromnum", "ok" }, tool.Until("ok"));
            }
            foreach (var data in new[] { "data 0a0b", "data ff", "data -" }) {
                tool.Send("read");
                Assert.Equal(new[] { data }, tool.Until("data"));
            }
            tool.Send("disconnect");
            Assert.Equal(new[] { "state closed" }, tool.Until("state closed"));
            // After disconnect the tool refuses the write itself rather than reporting a GATT
            // failure.
            tool.Send("write 00");
            Assert.Equal(new[] { "err not connected" }, tool.Until("err"));
        }
    }

    [Fact]
    public void ConnectWithAWrongPinFails()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("connect F0:9E:9E:12:34:56");
            tool.Until("pin?");
            tool.Send("pin 111111");
            Assert.StartsWith("failed! Pairing failed. ", tool.Until("failed").Last());
        }
    }

    [Fact]
    public void ConnectToARadioThatIsNotThereFails()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("connect 01:02:03:04:05:06");
            Assert.StartsWith("failed Windows can't find that radio. ", tool.Until("failed").Last());
        }
    }

    [Fact]
    public void ConnectToAnotherDeviceFails()
    {
        using (var tool = new Tool(Radios)) {
            tool.Send("connect C0:FF:EE:00:00:01");
            Assert.Equal("failed! That device isn't a Meshtastic radio.", tool.Until("failed").Last());
        }
    }

    [Fact]
    public void ADroppedLinkComesBack()
    {
        using (var tool = new Tool("AA:00:00:00:00:02 -60 Flaky meshtastic drops\n")) {
            tool.Send("connect AA:00:00:00:00:02");
            // The first wait takes the first connection; the radio drops its link about a second
            // after the session holds it, and the second wait sees the reconnect.
            tool.Until("state connected Flaky");
            Assert.Equal(new[] { "state connecting", "log Radio notifications on", "state connected Flaky" },
                tool.Until("state connected"));
        }
    }
}
