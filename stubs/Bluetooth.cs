// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.*), only
// as far as cytevel-ble calls it, over the radios of Radio.cs. On Windows the
// Windows SDK has the real one.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public sealed class BluetoothDeviceId
    {
        internal readonly Radio Radio;
        internal BluetoothDeviceId(Radio radio) { Radio = radio; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly Radio radio;
        private BluetoothLEDevice(Radio radio)
        {
            this.radio = radio;
            DeviceInformation = new DeviceInformation(radio);
            radio.LinkChanged += RaiseConnectionStatusChanged;
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;
        public ulong BluetoothAddress { get { return radio.Address; } }
        public string Name { get { return radio.Name; } }
        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothDeviceId BluetoothDeviceId { get { return new BluetoothDeviceId(radio); } }
        public BluetoothConnectionStatus ConnectionStatus
        {
            get { return radio.Up ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected; }
        }

        /// <summary>
        /// Here the selector is just "paired=" followed by the flag, which FindAllAsync matches by
        /// equality; on Windows this returns an Advanced Query Syntax selector string.
        /// </summary>
        public static string GetDeviceSelectorFromPairingState(bool paired) { return "paired=" + paired; }
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string id) { return Open(r => r.Id == id); }
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address) { return Open(r => r.Address == address); }

        // Null for a radio that isn't there.
        private static IAsyncOperation<BluetoothLEDevice> Open(Predicate<Radio> which)
        {
            return AsyncOperation.Run(() => {
                var r = Radio.Find(which);
                return r == null ? null : new BluetoothLEDevice(r);
            });
        }

        /// <summary>
        /// The cache mode is ignored here, and a service is found only for the Meshtastic UUID on a
        /// Meshtastic radio whose link is up; on Windows an uncached request queries the device.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid, BluetoothCacheMode mode)
        {
            return AsyncOperation.Run(() => {
                var status = radio.Status;
                var found = new List<GattDeviceService>();
                if (status == GattCommunicationStatus.Success && radio.Meshtastic && uuid == Radio.Service) found.Add(new GattDeviceService(radio));
                return new GattDeviceServicesResult { Status = status, Services = found };
            });
        }

        private void RaiseConnectionStatusChanged()
        {
            var e = ConnectionStatusChanged;
            if (e != null) e(this, null);
        }

        public void Dispose() { radio.LinkChanged -= RaiseConnectionStatusChanged; }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }
    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopped, Aborted }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        // Each radio advertises its services; an active scan also hears its
        // scan response, which carries its name.
        public void Start()
        {
            if (Radio.All == null) { Status = BluetoothLEAdvertisementWatcherStatus.Aborted; return; }
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            // Each radio is heard once and the scan then goes quiet, unlike Windows, where a
            // started watcher keeps reporting advertisements until Stop is called.
            Task.Run(() => {
                foreach (var r in Radio.All) {
                    Hear(r, "", r.Meshtastic ? new[] { Radio.Service } : new Guid[0]);
                    if (ScanningMode == BluetoothLEScanningMode.Active && r.Name != "") Hear(r, r.Name, new Guid[0]);
                }
            });
        }

        private void Hear(Radio r, string name, Guid[] uuids)
        {
            lock (this) {
                var e = Received;
                if (Status == BluetoothLEAdvertisementWatcherStatus.Started && e != null)
                    e(this, new BluetoothLEAdvertisementReceivedEventArgs {
                        BluetoothAddress = r.Address,
                        RawSignalStrengthInDBm = r.Signal,
                        Advertisement = new BluetoothLEAdvertisement { LocalName = name, ServiceUuids = uuids } });
            }
        }

        // An aborted watcher stays aborted.
        public void Stop()
        {
            lock (this)
                if (Status == BluetoothLEAdvertisementWatcherStatus.Started) Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }
    public enum GattWriteOption { WriteWithResponse }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattWriteResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public byte? ProtocolError { get; internal set; }
    }

    public sealed class GattReadResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public byte? ProtocolError { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs { }

    public sealed class GattSession : IDisposable
    {
        private readonly Radio radio;
        private GattSession(Radio radio) { this.radio = radio; }
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId id)
        {
            return AsyncOperation.Run(() => new GattSession(id.Radio));
        }
        public bool MaintainConnection { set { radio.Hold(value); } }
        /// <summary>
        /// Fixed here; on Windows MaxPduSize reports the size negotiated with the connected device.
        /// </summary>
        public ushort MaxPduSize { get { return 247; } }
        public void Dispose() { radio.Hold(false); }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly Radio radio;
        internal GattDeviceService(Radio radio) { this.radio = radio; }
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode mode)
        {
            return AsyncOperation.Run(() => new GattCharacteristicsResult {
                Status = radio.Status,
                Characteristics = Array.ConvertAll(Radio.Characteristics, u => new GattCharacteristic(radio, u)) });
        }
        /// <summary>
        /// Does nothing here, unlike Windows, where Dispose releases the service object.
        /// </summary>
        public void Dispose() { }
    }

    // The radio loops back: what is written to toRadio is what fromRadio
    // reads next, and fromNum, with its notifications on, tells of each.
    public sealed class GattCharacteristic
    {
        private readonly Radio radio;
        internal GattCharacteristic(Radio radio, Guid uuid) { this.radio = radio; Uuid = uuid; }
        public Guid Uuid { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value)
        {
            return AsyncOperation.Run(() => {
                lock (radio) {
                    if (radio.Up) radio.Notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify ? this : null;
                    return radio.Status;
                }
            });
        }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption option)
        {
            // The write option is ignored and ProtocolError is never set here, whereas on Windows
            // a failed write can carry the device's protocol error code.
            return AsyncOperation.Run(() => {
                var status = radio.Status;
                var told = radio.Notifying;
                if (status == GattCommunicationStatus.Success) {
                    radio.Packets.Enqueue(((Storage.Streams.Buffer)value).Bytes);
                    if (told != null && told.ValueChanged != null) told.ValueChanged(told, new GattValueChangedEventArgs());
                }
                return new GattWriteResult { Status = status };
            });
        }

        // The oldest packet not yet read, or none.
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode mode)
        {
            return AsyncOperation.Run(() => {
                var status = radio.Status;
                byte[] packet;
                if (status != GattCommunicationStatus.Success || !radio.Packets.TryDequeue(out packet)) packet = new byte[0];
                return new GattReadResult { Status = status, Value = new Storage.Streams.Buffer(packet) };
            });
        }
    }
}

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds { ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }
    public enum DevicePairingProtectionLevel { Default }
    public enum DevicePairingResultStatus
    {
        Paired, NotReadyToPair, AlreadyPaired, ConnectionRejected, TooManyConnections, AuthenticationTimeout,
        AuthenticationFailure, PairingCanceled, RejectedByHandler, Failed
    }
    public enum DeviceUnpairingResultStatus { Unpaired }

    public sealed class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        private readonly Radio radio;
        internal DeviceInformation(Radio radio)
        {
            this.radio = radio;
            Pairing = new DeviceInformationPairing(radio);
        }
        public string Id { get { return radio.Id; } }
        public string Name { get { return radio.Name; } }
        public DeviceInformationPairing Pairing { get; private set; }

        // The selector names a pairing state, as BluetoothLEDevice writes it.
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
        {
            return AsyncOperation.Run(() => (IReadOnlyList<DeviceInformation>)(Radio.All ?? new List<Radio>())
                .FindAll(r => BluetoothLEDevice.GetDeviceSelectorFromPairingState(r.Paired) == selector)
                .ConvertAll(r => new DeviceInformation(r)));
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly Radio radio;
        internal DeviceInformationPairing(Radio radio)
        {
            this.radio = radio;
            Custom = new DeviceInformationCustomPairing(radio);
        }
        public bool IsPaired { get { return radio.Paired; } }
        /// <summary>
        /// Always true here; on Windows CanPair depends on the device.
        /// </summary>
        public bool CanPair { get { return true; } }
        public DeviceInformationCustomPairing Custom { get; private set; }
        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            // Always reports Unpaired here, while on Windows UnpairAsync can also report other
            // statuses such as a failure.
            return AsyncOperation.Run(() => {
                radio.Paired = false;
                return new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.Unpaired };
            });
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly Radio radio;
        internal DeviceInformationCustomPairing(Radio radio) { this.radio = radio; }
        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        // Asks the handler for the PIN, or to confirm, and waits for it and
        // for every deferral it took.
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds kinds, DevicePairingProtectionLevel level)
        {
            // The kinds and protection level are ignored here, and the kind offered comes only
            // from whether the radio has a PIN; on Windows only kinds in the passed set are
            // offered to the handler.
            return new AsyncOperation<DevicePairingResult>(Task.Run(async () => {
                if (radio.Paired) return new DevicePairingResult { Status = DevicePairingResultStatus.AlreadyPaired };
                var args = new DevicePairingRequestedEventArgs(radio);
                var ours = args.GetDeferral();
                var e = PairingRequested;
                if (e != null) e(this, args);
                ours.Complete();
                var status = await args.Answered.Task;
                if (status == DevicePairingResultStatus.Paired) radio.Paired = true;
                return new DevicePairingResult { Status = status };
            }));
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        private readonly Radio radio;
        private DevicePairingResultStatus answer = DevicePairingResultStatus.RejectedByHandler;
        private int deferrals;
        internal readonly TaskCompletionSource<DevicePairingResultStatus> Answered = new TaskCompletionSource<DevicePairingResultStatus>();
        internal DevicePairingRequestedEventArgs(Radio radio) { this.radio = radio; }

        public DevicePairingKinds PairingKind
        {
            get { return radio.Pin == null ? DevicePairingKinds.ConfirmOnly : DevicePairingKinds.ProvidePin; }
        }
        public void Accept() { Accept(null); }
        public void Accept(string pin)
        {
            // The PIN is checked against the radio's own here; on Windows it is handed on for the
            // device to verify during pairing.
            answer = pin == radio.Pin ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.AuthenticationFailure;
        }

        // The answer stands once the last deferral is complete.
        public Deferral GetDeferral()
        {
            Interlocked.Increment(ref deferrals);
            return new Deferral(() => {
                if (Interlocked.Decrement(ref deferrals) == 0) Answered.TrySetResult(answer);
            });
        }
    }
}
