// Stand-in for the radios around this computer, behind the Bluetooth LE
// stand-in: read once from the file that BLE_RADIOS names, one radio a line,
// "address signal name word...". No such file means Bluetooth is off.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth
{
    internal sealed class Radio
    {
        internal static readonly Guid Service = new Guid("6ba1b218-15a8-461f-9fa8-5dcae273eafd");
        internal static readonly Guid[] Characteristics = {
            new Guid("f75c76d2-129e-4dad-a1dd-7866124401e7"),    // toRadio
            new Guid("2c55e69e-4993-11ed-b878-0242ac120002"),    // fromRadio
            new Guid("ed9da18c-a800-4f66-a670-aa7547e34453") };  // fromNum
        internal static readonly List<Radio> All = Load();       // null while Bluetooth is off

        internal ulong Address;
        internal short Signal;
        internal string Name, Pin;      // Name "" advertises none; Pin null pairs on a confirm
        internal bool Meshtastic, Paired, Drops;
        internal readonly ConcurrentQueue<byte[]> Packets = new ConcurrentQueue<byte[]>();   // written, not yet read
        internal GattCharacteristic Notifying;                   // fromNum, while its notifications are on
        internal event Action LinkChanged;
        private bool held, away, dropped;

        /// <summary>
        /// A Windows id also carries the local adapter's address. Here it has only the radio's
        /// twelve hex digits, so 0xF09E9E123456 gives "BluetoothLE#f09e9e123456".
        /// </summary>
        internal string Id { get { return "BluetoothLE#" + Address.ToString("x12"); } }
        internal bool Up { get { return held && !away; } }
        internal GattCommunicationStatus Status
        {
            get { return Up ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable; }
        }

        internal static Radio Find(Predicate<Radio> which) { return All == null ? null : All.Find(which); }

        // A GATT session holds the link up; a "drops" radio loses it for about
        // a second, once a run.
        internal void Hold(bool on)
        {
            Change(() => held = on);
            if (on && Drops && !dropped) {
                dropped = true;
                Task.Run(async () => {
                    await Task.Delay(1000);
                    Change(() => away = true);
                    await Task.Delay(1000);
                    Change(() => away = false);
                });
            }
        }

        // Notifications end with the link, as a real radio's do.
        private void Change(Action set)
        {
            bool was;
            lock (this) {
                was = Up;
                set();
                if (!Up) Notifying = null;
            }
            if (was != Up && LinkChanged != null) LinkChanged();
        }

        private static List<Radio> Load()
        {
            string[] lines;
            try { lines = File.ReadAllLines(Environment.GetEnvironmentVariable("BLE_RADIOS")); }
            catch (Exception) { return null; }
            var all = new List<Radio>();
            foreach (var line in lines) {
                var w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                var pin = Array.Find(w, x => x.StartsWith("pin="));
                all.Add(new Radio {
                    Address = Convert.ToUInt64(w[0].Replace(":", ""), 16),
                    Signal = short.Parse(w[1]),
                    Name = w[2] == "-" ? "" : w[2],
                    Pin = pin == null ? null : pin.Substring(4),
                    Meshtastic = Array.IndexOf(w, "meshtastic", 3) > 0,
                    Paired = Array.IndexOf(w, "paired", 3) > 0,
                    Drops = Array.IndexOf(w, "drops", 3) > 0 });
            }
            return all;
        }
    }
}
