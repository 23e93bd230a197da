using System;
using System.Threading.Tasks;
using Windows.Devices.Gpio;
using Windows.Devices.I2c;

namespace SellaNia.Hardware.GhiFezHat
{
    /// <summary>
    /// PWM outputs of the FEZ HAT; each value is the PCA9685 output the pin is wired to.
    /// </summary>
    public enum PwmPin
    {
        D11 = 11
    }

    /// <summary>
    /// GHI FEZ HAT driver: the light sensor on the ADS7830 converter and the PWM outputs of the
    /// PCA9685 controller, both on the Raspberry Pi's I2C bus.
    /// </summary>
    public class FezHat
    {
        private const int AdcAddress = 0x48;
        private const int LightSensorChannel = 5;
        // Single-ended conversion with the converter on; the channel bits are (ch >> 1) | ((ch & 1) << 2).
        private const byte LightSensorCommand = 0x80 | ((LightSensorChannel >> 1) | ((LightSensorChannel & 1) << 2)) << 4 | 0x04;

        private const int PwmAddress = 0x7F;
        private const int PwmOutputEnablePin = 13;
        private const int PwmFrequency = 1500;
        private const byte Mode1Register = 0x00;
        private const byte Mode1Sleep = 0x10;
        private const byte Mode1AutoIncrement = 0x20;
        private const byte PreScaleRegister = 0xFE;
        private const byte Output0Register = 0x06;

        private I2cDevice _adc;
        private I2cDevice _pwm;

        private FezHat()
        {
        }

        /// <summary>
        /// Opens the board and enables its PWM outputs at 1500 Hz.
        /// </summary>
        public static async Task<FezHat> CreateAsync()
        {
            var controller = await I2cController.GetDefaultAsync();
            var hat = new FezHat
            {
                _adc = controller.GetDevice(new I2cConnectionSettings(AdcAddress)),
                _pwm = controller.GetDevice(new I2cConnectionSettings(PwmAddress))
            };

            // The output-enable line is active low: driving it low switches the PWM outputs on.
            var outputEnable = GpioController.GetDefault().OpenPin(PwmOutputEnablePin);
            outputEnable.SetDriveMode(GpioPinDriveMode.Output);
            outputEnable.Write(GpioPinValue.Low);

            // PRE_SCALE takes a write only while the oscillator sleeps.
            hat._pwm.Write(new byte[] { Mode1Register, Mode1Sleep });
            hat._pwm.Write(new byte[] { PreScaleRegister, (byte)(Math.Round(25000000.0 / (4096 * PwmFrequency)) - 1) });
            hat._pwm.Write(new byte[] { Mode1Register, Mode1AutoIncrement });

            return hat;
        }

        /// <summary>
        /// Reads the light sensor: 0 is dark, 1 is bright.
        /// </summary>
        public double GetLightLevel()
        {
            var value = new byte[1];
            _adc.WriteRead(new[] { LightSensorCommand }, value);
            return value[0] / 255.0;
        }

        /// <summary>
        /// Sets a PWM output's duty cycle, 0 to 1.
        /// </summary>
        public void SetPwmDutyCycle(PwmPin pin, double dutyCycle)
        {
            // Each output has four registers: ON low, ON high, OFF low, OFF high, in 12-bit counts.
            var off = (int)(dutyCycle * 4095);
            _pwm.Write(new byte[] { (byte)(Output0Register + 4 * (int)pin), 0, 0, (byte)off, (byte)(off >> 8) });
        }
    }
}
