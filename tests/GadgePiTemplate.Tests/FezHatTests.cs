/*
 * Drives FezHat against the register-file I2C controller and GPIO controller in
 * stubs/WindowsDevices.cs, then reads back what it left. Both controllers are static singletons,
 * so pins and registers carry over between tests and FezHat instances.
 */
using System.Threading.Tasks;
using SellaNia.Hardware.GhiFezHat;
using Windows.Devices.Gpio;
using Windows.Devices.I2c;
using Xunit;

namespace GadgePiTemplate.Tests
{
    public class FezHatTests
    {
        private static async Task<byte[]> ReadRegisters(int address, byte register, int count)
        {
            var registers = new byte[count];
            (await I2cController.GetDefaultAsync()).GetDevice(new I2cConnectionSettings(address)).WriteRead(new[] { register }, registers);
            return registers;
        }

        [Fact]
        public async Task CreateAsync_EnablesThePwmOutputsAt1500Hz()
        {
            var outputEnable = GpioController.GetDefault().OpenPin(13);
            // Set high first because the pin keeps earlier tests' state; reading Low afterwards
            // proves CreateAsync drove it.
            outputEnable.Write(GpioPinValue.High);

            await FezHat.CreateAsync();

            Assert.Equal(GpioPinDriveMode.Output, outputEnable.GetDriveMode());
            Assert.Equal(GpioPinValue.Low, outputEnable.Read());
            // 25,000,000 / (4096 * 1500) ≈ 4.07 rounds to 4, minus 1 gives prescale 3.
            Assert.Equal(new byte[] { 3 }, await ReadRegisters(0x7F, 0xFE, 1));
            Assert.Equal(new byte[] { 0x20 }, await ReadRegisters(0x7F, 0x00, 1));
        }

        [Fact]
        public async Task GetLightLevel_ReadsChannel5ScaledTo0To1()
        {
            var hat = await FezHat.CreateAsync();
            (await I2cController.GetDefaultAsync()).GetDevice(new I2cConnectionSettings(0x48)).Write(new byte[] { 0xE4, 51 });

            Assert.Equal(0.2, hat.GetLightLevel(), 6);
        }

        [Fact]
        public async Task SetPwmDutyCycle_WritesOutput11OnAndOffCounts()
        {
            var hat = await FezHat.CreateAsync();

            hat.SetPwmDutyCycle(PwmPin.D11, 0.5);

            // ON = 0, OFF = 2047 (0x07FF), low bytes first, at 0x06 + 4 * 11.
            Assert.Equal(new byte[] { 0, 0, 0xFF, 0x07 }, await ReadRegisters(0x7F, 0x32, 4));
        }
    }
}
