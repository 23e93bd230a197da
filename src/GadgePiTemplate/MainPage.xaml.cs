using SellaNia.Hardware.GhiFezHat;
using SellaNia.Protocols.ThingSpeak;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace GadgePiTemplate
{
    public sealed partial class MainPage : Page
    {
        private double _targetValue = 0.85;

        private double _actualIlluminance;
        private double _actualProcessValue;

        private double _pidParameterP = 0.5;
        private double _pidParameterI = 0.5;
        private double _pidIntegral;

        private SimulatedLamp _theLamp;
        private int _imageNumber = 2;

        private FezHat _theHat;

        public MainPage()
        {
            this.InitializeComponent();

            // Must run before the control loop starts, because the loop and the lamp use _theHat
            // directly; without a board the loop is not started.
            InitializeHat();

            // The control loop runs on a thread-pool thread, and the loop below refreshes the
            // screen through the dispatcher, because text blocks may only be touched on the UI
            // thread.
            if (_theHat != null)
            {
                RunAsynchronously(RunMyProgram);
            }

            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Low, UpdateGuiAutomatically);

                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
            });
        }

        private void ClickMeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_imageNumber == 2)
            {
                TheImage.Source = new BitmapImage(new Uri(BaseUri, @"/Assets/1.bmp"));
                _imageNumber = 1;
            }
            else
            {
                TheImage.Source = new BitmapImage(new Uri(BaseUri, @"/Assets/2.jpg"));
                _imageNumber = 2;
            }
        }

        private void RunMyProgram()
        {
            Debug.WriteLine("Sveiki studentai!");

            RunAsynchronously(CheckForNewSetpoint);

            _theLamp = new SimulatedLamp(_theHat);

            while (true)
            {
                Debug.WriteLine(_theHat.GetLightLevel().ToString("F2"));

                _actualIlluminance = _theHat.GetLightLevel();

                // Error is target minus measured, so a reading below target gives a positive error
                // and drives the lamp brighter.
                double e = _targetValue - _actualIlluminance;
                // The factor 0.1 matches the 100 ms loop period, so the integral accumulates error
                // times seconds.
                _pidIntegral += e * 0.1;

                // The integral is capped at both ends; below 0 it could only keep the lamp off
                // longer once the light falls under the target again.
                if (_pidIntegral > 10)
                {
                    _pidIntegral = 10;
                }

                if (_pidIntegral < 0)
                {
                    _pidIntegral = 0;
                }

                // Example with P = I = 0.5: error 0.2 and integral 1.0 give 0.1 + 0.5 = 0.6.
                _actualProcessValue = _pidParameterP * e + _pidParameterI * _pidIntegral;

                if (_actualProcessValue < 0)
                {
                    _actualProcessValue = 0;
                }

                if (_actualProcessValue > 1)
                {
                    _actualProcessValue = 1;
                }

                _theLamp.SetIntensity(_actualProcessValue);

                Sleep(100);
            }
        }

        private void CheckForNewSetpoint()
        {
            while (true)
            {
                Sleep(10000);

                // An empty reply means the queue holds no command, and the target is left
                // unchanged; so does a failed request, which is tried again after 10 seconds.
                var talkBackCommand = "";
                try
                {
                    talkBackCommand = ThingSpeak.RetrieveTalkBackCommand("YOUR_TALKBACK_ID", "YOUR_TALKBACK_API_KEY").Trim();
                }
                catch (Exception)
                {
                }

                if (talkBackCommand == "")
                {
                    // No new command. It's a normal situation => go for next loop => try to get the new command after 10 seconds.
                }
                else
                {
                    try
                    {
                        // AllowDecimalPoint without AllowLeadingSign rejects negative numbers, and
                        // the invariant culture requires a dot as the separator. Values above 1
                        // are still accepted as targets.
                        if (Double.TryParse(talkBackCommand, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var newValue))
                        {
                            SetNewTargetValue(newValue);
                        }
                    }
                    catch (Exception)
                    {
                        // Exception means, that the target value cannot be set from the new command.
                        // Skip the command and try to receive new command after 10 seconds.
                    }
                }
            }
        }

        private void SetNewTargetValue(double newValue)
        {
            _targetValue = newValue;
        }

        private void UpdateGuiAutomatically()
        {
            actualIlluminanceTextBlock.Text = "Actual illuminance: " + _actualIlluminance.ToString("F3");
            targetIlluminanceTextBlock.Text = "Target illuminance: " + _targetValue.ToString("F3");
            processValueTextBlock.Text = "Lamp setpoint: " + _actualProcessValue.ToString("F3");
        }

        private void InitializeHat()
        {
            try
            {
                // Waits synchronously for the board to open; if creation throws, the error is
                // shown and _theHat stays null.
                Task.Run(async () =>
                {
                    _theHat = await FezHat.CreateAsync();
                }).Wait();
            }
            catch (Exception ex)
            {
                _ = new MessageDialog("The FEZ HAT could not be opened: " + ex.GetBaseException().Message).ShowAsync();
            }
        }

        private static void RunAsynchronously(Task taskToRun)
        {
            Task.Run(async () =>
            {
                await taskToRun;
            });
        }

        private static void RunAsynchronously(Action taskToRun)
        {
            Task.Run(taskToRun);
        }

        private static void Sleep(int millisecondsToSleep)
        {
            // Blocks the calling thread until the delay ends, so only call this from background
            // loops and never from the UI thread.
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(millisecondsToSleep));
            }).Wait();
        }

        private static void Sleep(TimeSpan durationToSleep)
        {
            Task.Run(async () =>
            {
                await Task.Delay(durationToSleep);
            }).Wait();
        }

        private class SimulatedLamp
        {
            private readonly FezHat _localHat;

            private double _targetIntensity;
            private double _actualIntensity;

            public SimulatedLamp(FezHat hat)
            {
                _localHat = hat;

                Task.Run(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(33));

                        // Maps intensity logarithmically onto duty cycle: 0 gives (1 - 1) / 9 = 0,
                        // 1 gives (10 - 1) / 9 = 1, and 0.5 gives about 0.24.
                        _localHat.SetPwmDutyCycle(PwmPin.D11, (Math.Pow(10, _actualIntensity) - 1) / 9);

                        // The lamp ramps by 0.01 every 33 ms, so a full 0 to 1 change takes about
                        // 100 steps, roughly 3.3 seconds.
                        if (Math.Abs(_targetIntensity - _actualIntensity) > 0.0001)
                        {
                            // The last step is shortened to land on the target, so a target not on
                            // the 0.01 grid is reached instead of stepped around.
                            var sign = _actualIntensity - _targetIntensity < 0 ? 1 : -1;

                            _actualIntensity += sign * Math.Min(0.01, Math.Abs(_targetIntensity - _actualIntensity));

                            if (_actualIntensity < 0)
                            {
                                _actualIntensity = 0;
                            }

                            if (_actualIntensity > 1)
                            {
                                _actualIntensity = 1;
                            }
                        }
                    }
                });
            }

            public void SetIntensity(double intensityToSet)
            {
                if (intensityToSet < 0)
                {
                    _targetIntensity = 0;
                }
                else if (intensityToSet > 1)
                {
                    _targetIntensity = 1;
                }
                else
                {
                    _targetIntensity = intensityToSet;
                }
            }
        }
    }
}
