// Stand-in for the Windows IoT device APIs that FezHat calls (Windows.Devices.I2c, Windows.Devices.Gpio),
// for machines without a Raspberry Pi and a FEZ HAT. It is a plain stand-in for the I2C bus, the GPIO
// and the HAT's chips: each I2C address is a 256-byte register file, and a GPIO pin keeps what was last
// written. Only the tests' project compiles it; the app uses the real API.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.I2c
{
    public class I2cConnectionSettings
    {
        public I2cConnectionSettings(int slaveAddress)
        {
            SlaveAddress = slaveAddress;
        }

        public int SlaveAddress { get; }
    }

    public class I2cController
    {
        private static readonly I2cController DefaultController = new I2cController();
        private readonly Dictionary<int, byte[]> _registerFiles = new Dictionary<int, byte[]>();

        public static Task<I2cController> GetDefaultAsync() => Task.FromResult(DefaultController);

        public I2cDevice GetDevice(I2cConnectionSettings settings)
        {
            lock (_registerFiles)
            {
                if (!_registerFiles.TryGetValue(settings.SlaveAddress, out var registers))
                {
                    _registerFiles[settings.SlaveAddress] = registers = new byte[256];
                }
                return new I2cDevice(registers);
            }
        }
    }

    public class I2cDevice
    {
        private readonly byte[] _registers;

        internal I2cDevice(byte[] registers)
        {
            _registers = registers;
        }

        // The first byte names the register; the rest is stored from there on.
        public void Write(byte[] buffer) => Array.Copy(buffer, 1, _registers, buffer[0], buffer.Length - 1);

        public void WriteRead(byte[] writeBuffer, byte[] readBuffer) =>
            Array.Copy(_registers, writeBuffer[0], readBuffer, 0, readBuffer.Length);
    }
}

namespace Windows.Devices.Gpio
{
    public enum GpioPinDriveMode
    {
        Input,
        Output
    }

    public enum GpioPinValue
    {
        Low,
        High
    }

    public class GpioController
    {
        private static readonly GpioController DefaultController = new GpioController();
        private readonly Dictionary<int, GpioPin> _pins = new Dictionary<int, GpioPin>();

        public static GpioController GetDefault() => DefaultController;

        public GpioPin OpenPin(int pinNumber)
        {
            lock (_pins)
            {
                if (!_pins.TryGetValue(pinNumber, out var pin))
                {
                    _pins[pinNumber] = pin = new GpioPin();
                }
                return pin;
            }
        }
    }

    public class GpioPin
    {
        private GpioPinDriveMode _driveMode;
        private GpioPinValue _value;

        public void SetDriveMode(GpioPinDriveMode driveMode) => _driveMode = driveMode;

        public GpioPinDriveMode GetDriveMode() => _driveMode;

        public void Write(GpioPinValue value) => _value = value;

        public GpioPinValue Read() => _value;
    }
}
