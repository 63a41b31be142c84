/*
 * Turns the window's clicks and box choices into calls on one DemodHandler, which is also the
 * DataContext for all bindings. Start reads a frequency in MHz, the adapter index and a bandwidth
 * choice, opens the handler and sets _isReceiving. Stop and window closing call Close.
 * UpdateControls derives every control's enabled state from _isReceiving and the adapter
 * selection, so it runs after each change to either.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace C2Xpert
{
    /// <summary>
    /// The main window: drives DemodHandler and binds to its view models. The controls that act on
    /// the demodulator are enabled only while receiving.
    /// </summary>
    public partial class C2XpertWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; Open and Close are called on this same instance across
        /// every start and stop cycle.
        /// </summary>
        private DemodHandler _demodHandler;
        /// <summary>
        /// True from a successful Start until the next Stop; besides the adapter selection, it is
        /// the only input UpdateControls reads.
        /// </summary>
        private bool _isReceiving;

        public C2XpertWindow()
        {
            InitializeComponent();
            // The handler must exist before DataContext is set, since the bindings resolve against
            // it.
            _demodHandler = new DemodHandler(Dispatcher, this);
            DataContext = _demodHandler;
        }

        private void AdapterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Start needs an adapter selected (index >= 0), so each change of selection refreshes
            // the buttons.
            UpdateControls();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            long freq;
            // An unparsable frequency skips Open and leaves the receiving state and controls
            // unchanged.
            if (TryGetFrequency(out freq))
            {
                // Index 0 gives 6 and any other index gives 8; for example, index 1 gives 8.
                int bandwidth = (_bandwidthBox.SelectedIndex == 0) ? 6 : 8;
                _demodHandler.Open(freq, _adapterBox.SelectedIndex, bandwidth);
                // Set only after Open returns, so if Open throws, the controls stay in the stopped
                // state.
                _isReceiving = true;
                UpdateControls();
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            _demodHandler.Close();
            _isReceiving = false;
            UpdateControls();
        }

        private void TuneButton_Click(object sender, RoutedEventArgs e)
        {
            long freq;
            if (TryGetFrequency(out freq))
            {
                // Retunes without closing; the adapter and bandwidth stay as they were chosen at
                // Start.
                _demodHandler.SetFrequency(freq);
            }
        }

        /// <summary>
        /// Only a PLP chosen here is decoded anew; a choice that DemodHandler made itself already
        /// equals CurrentPlpId.
        /// </summary>
        private void PlpBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The is-int test also rejects a null SelectedItem, which occurs while nothing is
            // selected.
            if (_plpBox.SelectedItem is int && (int)_plpBox.SelectedItem != _demodHandler.DemodData.CurrentPlpId)
            {
                int plpId = (int)_plpBox.SelectedItem;
                // CurrentPlpId is set before ChangePlpForDecoding, so a further selection change
                // for the same ID during that call compares equal and is ignored.
                _demodHandler.DemodData.CurrentPlpId = plpId;
                _demodHandler.ChangePlpForDecoding(plpId);
            }
        }

        private void ConstellationButton_Click(object sender, RoutedEventArgs e)
        {
            int subcarrier;
            // Non-integer text only logs and returns; the constellation mode stays as it was.
            if (!int.TryParse(_subcarrierBox.Text, out subcarrier))
            {
                Console.WriteLine("Invalid subcarrier");
                return;
            }
            // IsChecked is a nullable bool, so only true selects per-subcarrier mode; false and
            // null both select the other mode.
            _demodHandler.ChangeConstellationMode(_perSubcarrierBox.IsChecked == true, subcarrier);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _demodHandler.ResetCounters();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs whether or not Start was ever clicked.
            _demodHandler.Close();
        }

        /// <summary>
        /// The frequency box holds MHz; DemodHandler takes Hz.
        /// </summary>
        private bool TryGetFrequency(out long freq)
        {
            double freqMHz;
            freq = 0;
            // Parsed with the current culture, so the decimal separator follows the user's locale;
            // for example, "474,5" parses in a comma locale.
            if (!double.TryParse(_frequencyBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out freqMHz))
            {
                Console.WriteLine("Invalid frequency");
                return false;
            }
            // Rounded rather than truncated, so 474.5 MHz gives exactly 474500000 even if the
            // double product lands just below it.
            freq = (long)Math.Round(freqMHz * 1000000);
            return true;
        }

        private void UpdateControls()
        {
            // While receiving, the adapter and bandwidth boxes are locked, because their values
            // were already passed to Open.
            _startButton.IsEnabled = !_isReceiving && _adapterBox.SelectedIndex >= 0;
            _stopButton.IsEnabled = _isReceiving;
            _tuneButton.IsEnabled = _isReceiving;
            _choicesPanel.IsEnabled = _isReceiving;
            _adapterBox.IsEnabled = !_isReceiving;
            _bandwidthBox.IsEnabled = !_isReceiving;
        }
    }
}
