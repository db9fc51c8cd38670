/*
 * Reads newline-terminated commands from standard input, each with an optional argument after the
 * first space, and answers with single lines on standard output that begin with an event word such
 * as state, found, paired, data, ok, err, failed, log, pin? or fromnum. Main handles pin and quit
 * itself and hands every other non-empty command to Run on the thread pool, so scans, connects,
 * reads and writes can overlap. The connection lives in shared static fields that Connect fills
 * and Disconnect clears. Write and Read take their characteristics from those fields under the Ops
 * semaphore, so only one GATT transfer is in flight at a time. Every output line passes through
 * Say under a lock, so concurrent handlers never interleave text.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

// CyteVel's Meshtastic radio link. A child of the CyteVel desktop app: one
// command per line in, one line out per event. It speaks Bluetooth LE and
// knows nothing of the radio's protobuf.
internal static class CyteVelBle {
    /// <summary>
    /// Every output line goes through here. The lock keeps lines from thread-pool handlers and
    /// WinRT event callbacks whole, and the flush sends each line at once instead of waiting for
    /// the writer's buffer to fill.
    /// </summary>
    private static void Say(string line)
    {
        lock (OutLock) { Out.WriteLine(line); Out.Flush(); }
    }
    private static System.IO.TextWriter Out;
    private static BluetoothLEDevice device;
    private static GattSession session;
    private static GattDeviceService service;
    private static GattCharacteristic toRadio, fromRadio, fromNum;
    /// <summary>
    /// Holds a value only while a ProvidePin request is waiting for the desktop; Main completes it
    /// when a pin line arrives.
    /// </summary>
    private static TaskCompletionSource<string> pinAnswer;
    /// <summary>
    /// True only after Connect has finished. The connection-status handler and Resume ignore events
    /// while it is false, so a link still being set up or already torn down is never resumed. It is
    /// volatile because Run tasks write it and event threads read it.
    /// </summary>
    private static volatile bool ready;

    // No exceptions reach the desktop: every failure is an error line instead.
    private static int Main()
    {
        // UTF8Encoding(false) writes no byte-order mark, so the first line the desktop reads
        // starts directly with its event word.
        Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string line;
        // The loop ends when the desktop closes the pipe or sends quit; both paths reach the final
        // Disconnect.
        while ((line = input.ReadLine()) != null) {
            line = line.Trim();
            if (line.Length == 0) continue;
            // Example: "scan 5" splits into cmd "scan" and arg "5", while a line with no space
            // gets an empty arg.
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (cmd == "quit") break;
            if (cmd == "pin")
            {
                // Answered right here: a pairing request is waiting on it.
                // Answering a request no one is waiting for is a no-op.
                var tcs = pinAnswer;
                if (tcs != null) tcs.TrySetResult(arg);
                continue;
            }
            // Not awaited, so the loop keeps reading; that is how a pin line can reach a pairing
            // that a running connect is blocked on. Commands therefore run concurrently and may
            // finish in any order.
            _ = Task.Run(() => Run(cmd, arg));
        }
        Disconnect("closed");
        return 0;
    }

    /// <summary>
    /// Sends each command to its handler. Any exception becomes one line whose prefix depends on
    /// the command: failed for connect, err for write and read, and log for the rest.
    /// </summary>
    private static async Task Run(string cmd, string arg)
    {
        try {
            switch (cmd) {
                // A missing or non-numeric argument scans for 8 seconds; Scan clamps the value to
                // between 1 and 60.
                case "scan": await Scan(ParseInt(arg, 8), false); break;
                case "scanall": await Scan(ParseInt(arg, 8), true); break;
                case "paired": await Paired(); break;
                case "connect": await Connect(arg); break;
                case "disconnect": Disconnect("closed"); break;
                case "forget": await Forget(arg); break;
                case "write": await Write(arg); break;
                case "read": await Read(); break;
                default: Say("log Unknown command " + cmd); break;
            }
        } catch (Exception e) {
            var msg = Clean(e.Message);
            if (cmd == "connect") Say("failed " + msg);
            else if (cmd == "write" || cmd == "read") Say("err " + msg);
            else Say("log " + cmd + ": " + msg);
        }
    }

    // "scan N" ends "scan end", even when nothing is found. "scanall" lists
    // every advertisement (address, signal, name, services), Meshtastic ones
    // prefixed "found".
    private static int ParseInt(string s, int fallback)
    {
        // Returns the fallback for empty, non-numeric or out-of-range text. For example, "abc"
        // gives 8 when called from Run.
        int n;
        return int.TryParse(s, out n) ? n : fallback;
    }

    /// <summary>
    /// Reports a radio advertising ServiceId only once it also has a name. The name can arrive in a
    /// later scan response than the packet that carried the service UUID.
    /// </summary>
    private static async Task Scan(int seconds, bool all)
    {
        // seen holds the addresses already reported as found, and it is also the lock for every
        // collection the callback shares with the code after Stop.
        var seen = new HashSet<ulong>();
        var w = new BluetoothLEAdvertisementWatcher();
        w.ScanningMode = BluetoothLEScanningMode.Active;   // scan responses carry names
        var meshtastic = new HashSet<ulong>();
        var names = new Dictionary<ulong, string>();
        var rssi = new Dictionary<ulong, short>();
        var logged = new HashSet<ulong>();
        w.Received += (watcher, a) => {
            lock (seen) {                                   // Received is delivered on a thread-pool thread
                ulong addr = a.BluetoothAddress;
                bool advertisesUs = false;
                foreach (var u in a.Advertisement.ServiceUuids) if (u == ServiceId) advertisesUs = true;
                if (advertisesUs) meshtastic.Add(addr);
                string name = a.Advertisement.LocalName;   // scan responses can arrive seconds late
                if (!string.IsNullOrEmpty(name)) names[addr] = name;
                // Keeps the latest signal strength, which is used later for radios that never sent
                // a name.
                rssi[addr] = a.RawSignalStrengthInDBm;
                // logged.Add returns false for an address already seen, so scanall logs each
                // address once however many advertisements it sends.
                if (all && logged.Add(addr))
                    Say("log seen " + Addr(addr) + " " + a.RawSignalStrengthInDBm + " " + Clean(name)
                        + " [" + string.Join(",", a.Advertisement.ServiceUuids) + "]");
                // The service match and the name may come from different packets. The signal
                // strength printed is the one from the packet that completed the pair.
                if (meshtastic.Contains(addr) && names.ContainsKey(addr) && seen.Add(addr))
                    Say("found " + Addr(addr) + " " + a.RawSignalStrengthInDBm + " " + Clean(names[addr]));
            }
        };
        w.Start();
        // Example: 0 or a negative value waits 1 second, and 300 waits 60 seconds.
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Math.Min(seconds, 60))));
        w.Stop();
        // Meshtastic radios that never sent a name are still reported.
        lock (seen)
            foreach (var addr in meshtastic)
                if (seen.Add(addr))
                    Say("found " + Addr(addr) + " " + rssi[addr] + " Meshtastic radio");
        // A stopped watcher reports nothing; saying so beats calling it a scan.
        if (w.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
            Say("log Bluetooth scan stopped: is Bluetooth on?");
        // Any radio without a name, reported under a generic name, and the aborted warning are
        // both sent before this line, so the desktop receives them inside the scan.
        Say("scan end");
    }

    private static async Task Paired()
    {
        // The device name falls back to the enumeration name when it is empty. If the enumeration
        // itself throws, Run logs the error and paired end is never sent.
        var devices = await Done(DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)));
        foreach (var info in devices) {
            try {
                using (var dev = await Done(BluetoothLEDevice.FromIdAsync(info.Id))) {
                    // A device that can't be resolved is skipped without output.
                    if (dev == null) continue;
                    Say("paired " + Addr(dev.BluetoothAddress) + " " + Clean(string.IsNullOrEmpty(dev.Name) ? info.Name : dev.Name));
                }
            } catch (Exception) { /* one device failing to open mustn't end the list */ }
        }
        Say("paired end");
    }

    private static async Task Connect(string addrText)
    {
        // The previous radio is cleared without a state line, so the desktop sees only the states
        // of the new one.
        Disconnect(null);   // one radio at a time, silently
        // A malformed address throws here, before any state line, and Run reports it as failed.
        ulong addr = ParseAddr(addrText);
        Say("state connecting");
        var dev = await Done(BluetoothLEDevice.FromBluetoothAddressAsync(addr));
        if (dev == null) { Say("failed Windows can't find that radio. Is it on and nearby?"); return; }
        device = dev;
        // The handler captures dev, so once device points to another radio, events from this one
        // are ignored.
        device.ConnectionStatusChanged += (which, o) => {
            if (!ready || !ReferenceEquals(device, dev)) return;
            // A drop is reported as connecting rather than closed because the fields stay in
            // place, and a later status change runs Resume.
            if (which.ConnectionStatus == BluetoothConnectionStatus.Disconnected) {
                Say("state connecting");
                return;
            }
            // Any other status change, such as Connected, turns notifications back on after a
            // short delay.
            _ = Task.Run(() => Resume(dev));
        };

        var pairing = device.DeviceInformation.Pairing;
        if (!pairing.IsPaired) {
            if (!pairing.CanPair) {
                Say("failed The radio isn't taking new pairings right now (is a phone connected to it?).");
                Disconnect(null);
                return;
            }
            Say("state pairing");
            var custom = pairing.Custom;
            // The handler is attached only for this PairAsync call and removed in finally, even
            // when pairing throws.
            custom.PairingRequested += OnPairingRequested;
            DevicePairingResult result;
            try {
                // All four kinds are offered. OnPairingRequested accepts whichever one Windows
                // picks and asks the desktop only for ProvidePin.
                result = await Done(custom.PairAsync(
                    DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ConfirmPinMatch | DevicePairingKinds.DisplayPin | DevicePairingKinds.ProvidePin,
                    DevicePairingProtectionLevel.Default));
            } finally { custom.PairingRequested -= OnPairingRequested; }
            if (result.Status != DevicePairingResultStatus.Paired
                && result.Status != DevicePairingResultStatus.AlreadyPaired) {
                // Every pairing failure except NotReadyToPair and TooManyConnections is marked
                // failed!, the same marker used below for a device that isn't a radio; those two
                // statuses get a plain failed.
                Say((result.Status == DevicePairingResultStatus.NotReadyToPair
                    || result.Status == DevicePairingResultStatus.TooManyConnections ? "failed " : "failed! ")
                    + PairingWhy(result.Status));
                Disconnect(null);
                return;
            }
            Say("log Paired with the radio");
        }

        session = await Done(GattSession.FromDeviceIdAsync(device.BluetoothDeviceId));
        session.MaintainConnection = true;     // keep the radio up while dialogs and idle keep us waiting
        GattDeviceServicesResult svcs = null;
        // Up to three uncached lookups are made. Each failed attempt, including the last, waits
        // 1.5 seconds, so a radio that never answers adds 4.5 seconds before the failure line.
        for (int attempt = 0; attempt < 3; attempt++) {
            svcs = await Done(device.GetGattServicesForUuidAsync(ServiceId, BluetoothCacheMode.Uncached));
            if (svcs.Status == GattCommunicationStatus.Success && svcs.Services.Count > 0) break;
            await Task.Delay(1500);
        }
        if (svcs == null || svcs.Status != GattCommunicationStatus.Success || svcs.Services.Count == 0) {
            // A device that answers without the Meshtastic service gets
            // "failed!"; an unreachable radio gets a plain "failed".
            Say(svcs != null && svcs.Status == GattCommunicationStatus.Success
                ? "failed! That device isn't a Meshtastic radio."
                : "failed Couldn't reach the radio (" + (svcs == null ? "no answer" : svcs.Status.ToString()) + "). Is it on and nearby?");
            Disconnect(null);
            return;
        }
        // Only the first matching service is used.
        service = svcs.Services[0];
        var chars = await Done(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
        if (chars.Status != GattCommunicationStatus.Success) {
            Say("failed Couldn't read the radio's Bluetooth layout (" + chars.Status + ")");
            Disconnect(null);
            return;
        }
        // Characteristics are matched by UUID, and any others are ignored.
        foreach (var c in chars.Characteristics) {
            if (c.Uuid == ToRadioId) toRadio = c;
            else if (c.Uuid == FromRadioId) fromRadio = c;
            else if (c.Uuid == FromNumId) fromNum = c;
        }
        if (toRadio == null || fromRadio == null || fromNum == null) {
            Say("failed! That device isn't a Meshtastic radio.");
            Disconnect(null);
            return;
        }
        // The notified value is not forwarded. The line only signals that something changed, and
        // the data itself comes through Read.
        fromNum.ValueChanged += (c, a) => Say("fromnum");
        await Notify();
        Say("log Bluetooth packet size: " + session.MaxPduSize + " bytes");
        // ready is set only after notifications are requested, so status events during setup never
        // start Resume.
        ready = true;
        Say("state connected " + Clean(device.Name));
    }

    // Turns on the radio's fromNum notifications; when the radio refuses,
    // the desktop is told it has to check every few seconds instead.
    private static async Task Notify()
    {
        // Copied to a local so that a concurrent Disconnect clearing the field cannot null it
        // between the check and the call.
        var c = fromNum;
        if (c != null) {
            var status = await Done(c.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify));
            Say(status == GattCommunicationStatus.Success
                ? "log Radio notifications on"
                : "log Couldn't turn on radio notifications (" + status + "); checking every few seconds instead");
        }
    }

    // Reconnect the same radio: the pairing is kept. WinRT connects lazily,
    // so the next GATT access is what brings the link back.
    private static async Task Resume(BluetoothLEDevice which)
    {
        try {
            await Task.Delay(500);   // let Windows settle the connection first
            // Checked again after the delay, because a disconnect or a new connect may have
            // happened in the meantime.
            if (!ReferenceEquals(device, which) || !ready) return;
            await Notify();          // notifications again on the new link
            // connected is reported only when Windows says the link is up; otherwise no state line
            // follows the earlier connecting.
            if (ReferenceEquals(device, which) && which.ConnectionStatus == BluetoothConnectionStatus.Connected)
                Say("state connected " + Clean(which.Name));
        } catch (Exception e) {
            Say("log Reconnecting: " + Clean(e.Message));
        }
    }

    // A PIN the radio asks for comes from the desktop as a "pin" line; every
    // other kind of request is accepted. The deferral holds Windows until
    // there is an answer.
    private static async void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
    {
        // The deferral is completed in finally, so Windows is released even after a timeout or an
        // empty PIN; both leave the request unaccepted.
        var deferral = args.GetDeferral();
        try {
            switch (args.PairingKind) {
                case DevicePairingKinds.ProvidePin: {
                    var tcs = new TaskCompletionSource<string>();
                    // Stored before pin? is sent, so that even an immediate answer from the
                    // desktop finds it.
                    pinAnswer = tcs;
                    Say("pin?");
                    // If the desktop gives no answer within two minutes, the wait ends and the
                    // request is not accepted.
                    var first = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(2)));
                    pinAnswer = null;
                    if (ReferenceEquals(first, tcs.Task) && tcs.Task.Result.Length > 0)
                        args.Accept(tcs.Task.Result);
                    break;
                }
                default:
                    args.Accept();
                    break;
            }
        } finally { deferral.Complete(); }
    }

    private static string PairingWhy(DevicePairingResultStatus s)
    {
        // Groups the statuses into three messages; any other status falls back to its enum name.
        switch (s) {
            case DevicePairingResultStatus.AuthenticationFailure:
            case DevicePairingResultStatus.Failed:
                return "Pairing failed. Check the PIN on the radio's screen (123456 on radios without a screen) and try again.";
            case DevicePairingResultStatus.ConnectionRejected:
            case DevicePairingResultStatus.AuthenticationTimeout:
            case DevicePairingResultStatus.PairingCanceled:
            case DevicePairingResultStatus.RejectedByHandler:
                return "Pairing was cancelled.";
            case DevicePairingResultStatus.NotReadyToPair:
            case DevicePairingResultStatus.TooManyConnections:
                return "The radio isn't ready to pair. Is a phone connected to it? Disconnect the phone and try again.";
        }
        return "Pairing failed (" + s + ").";
    }

    /// <summary>
    /// Clears ready first so event handlers stop acting, then drops the characteristics and
    /// disposes the service, session and device, each in its own try so one failure doesn't stop
    /// the rest. A null state tears down silently, which Connect uses before failure lines it
    /// writes itself.
    /// </summary>
    private static void Disconnect(string state)
    {
        ready = false;
        toRadio = fromRadio = fromNum = null;
        if (service != null) {
            try { service.Dispose(); } catch (Exception) { }
            service = null;
        }
        if (session != null) {
            // MaintainConnection is turned off before disposal so this session no longer asks
            // Windows to hold the link.
            try { session.MaintainConnection = false; session.Dispose(); } catch (Exception) { }
            session = null;
        }
        if (device != null) {
            try { device.Dispose(); } catch (Exception) { }
            device = null;
        }
        if (state != null) Say("state " + state);
    }

    private static async Task Forget(string addrText)
    {
        ulong addr = ParseAddr(addrText);
        if (device != null && device.BluetoothAddress == addr) Disconnect("closed");
        using (var dev = await Done(BluetoothLEDevice.FromBluetoothAddressAsync(addr))) {
            // An address that can't be resolved or isn't paired produces no output at all.
            if (dev != null && dev.DeviceInformation.Pairing.IsPaired) {
                var res = await Done(dev.DeviceInformation.Pairing.UnpairAsync());
                Say("log Unpaired: " + res.Status);
            }
        }
    }

    private static async Task Write(string hex)
    {
        // The single-permit semaphore makes a write and a read issued together run one after the
        // other rather than overlap on the radio.
        await Ops.WaitAsync();
        try {
            var c = toRadio;
            if (c == null) { Say("err not connected"); return; }
            // FromHex throws on non-hex input, and Run turns that into an err line. With
            // WriteWithResponse, ok is sent only after the radio acknowledges the write.
            var r = await Done(c.WriteValueWithResultAsync(ToBuffer(FromHex(hex)), GattWriteOption.WriteWithResponse));
            Say(r.Status == GattCommunicationStatus.Success ? "ok" : "err " + Why(r.Status, r.ProtocolError));
        } finally { Ops.Release(); }
    }

    private static async Task Read()
    {
        await Ops.WaitAsync();
        try {
            var c = fromRadio;
            if (c == null) { Say("err not connected"); return; }
            var r = await Done(c.ReadValueAsync(BluetoothCacheMode.Uncached));
            if (r.Status != GattCommunicationStatus.Success) { Say("err " + Why(r.Status, r.ProtocolError)); return; }
            byte[] b = FromBuffer(r.Value);
            // An empty read is sent as "data -" rather than a line with an empty argument.
            Say(b.Length == 0 ? "data -" : "data " + ToHex(b));
        } finally { Ops.Release(); }
    }

    private static string Why(GattCommunicationStatus s, byte? protocolError)
    {
        if (s == GattCommunicationStatus.Unreachable) return "the radio is out of reach";
        if (s == GattCommunicationStatus.AccessDenied) return "access denied (pair the radio again)";
        // The protocol error byte is printed in decimal.
        if (s == GattCommunicationStatus.ProtocolError && protocolError != null) return "protocol error " + protocolError.Value;
        return s.ToString();
    }

    // WinRT operations are asynchronous objects; this turns one into a
    // Task without pulling in the .NET async framework assemblies.
    private static Task<T> Done<T>(Windows.Foundation.IAsyncOperation<T> op)
    {
        var tcs = new TaskCompletionSource<T>();
        // A status of Completed sets the result, Error carries the operation's exception so
        // awaiting rethrows it, and any other status cancels the task.
        op.Completed = (o, status) => {
            if (status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(o.GetResults());
            else if (status == Windows.Foundation.AsyncStatus.Error) tcs.TrySetException(o.ErrorCode);
            else tcs.TrySetCanceled();
        };
        return tcs.Task;
    }

    private static IBuffer ToBuffer(byte[] b)
    {
        var w = new DataWriter();
        w.WriteBytes(b);
        // DetachBuffer hands over the written bytes as the buffer the GATT write takes.
        return w.DetachBuffer();
    }

    private static byte[] FromBuffer(IBuffer buf)
    {
        // Null and empty buffers both come back as an empty array, which Read sends as "data -".
        if (buf == null || buf.Length == 0) return new byte[0];
        var b = new byte[buf.Length];
        DataReader.FromBuffer(buf).ReadBytes(b);
        return b;
    }

    private static string Addr(ulong a)
    {
        var p = new string[6];
        // Formats the low 48 bits as six pairs, most significant first. Example: 0x0102030405
        // becomes 00:01:02:03:04:05.
        for (int i = 0; i < 6; i++) p[i] = ((a >> (8 * (5 - i))) & 0xFF).ToString("X2");
        return string.Join(":", p);
    }

    private static ulong ParseAddr(string s)
    {
        // Accepts colon-separated, dash-separated or bare hex. Non-hex text or more than 16 digits
        // throws, and the calling command's error path reports it.
        return Convert.ToUInt64(s.Replace(":", "").Replace("-", "").Trim(), 16);
    }

    private static byte[] FromHex(string hex)
    {
        hex = hex.Trim();
        // Uses two characters per byte. Example: "0a1" gives the single byte 0x0a, and the
        // trailing character is dropped.
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return b;
    }

    private static string ToHex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        // Lowercase, two digits per byte, with no separators.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // Device names are remote text; the protocol is one line per event.
    private static string Clean(string s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length);
        // Control characters, CR and LF included, become spaces, so a remote name can't split an
        // event across lines. Example: "Node\nX" becomes "Node X" before the trim.
        foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The service and the three characteristics a device must expose; Connect rejects any device
    /// missing one of them.
    /// </summary>
    private static readonly Guid ServiceId = new Guid("6ba1b218-15a8-461f-9fa8-5dcae273eafd");
    private static readonly Guid ToRadioId = new Guid("f75c76d2-129e-4dad-a1dd-7866124401e7");
    private static readonly Guid FromRadioId = new Guid("2c55e69e-4993-11ed-b878-0242ac120002");
    private static readonly Guid FromNumId = new Guid("ed9da18c-a800-4f66-a670-aa7547e34453");
    private static readonly object OutLock = new object();
    /// <summary>
    /// A single permit, so at most one Write or Read talks to the radio at a time.
    /// </summary>
    private static readonly SemaphoreSlim Ops = new SemaphoreSlim(1, 1);
}
