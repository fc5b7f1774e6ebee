// Stand-in for PIA.SpMikeCtrl.SpeechMikeControlClass, the SpeechMike SDK's device control (interop of its
// ActiveX control). No SpeechMike is present here: the control can be initialized and activated, no button
// event ever arrives, and there are no LEDs to light.
using System;

namespace PIA.SpMikeCtrl
{
    /// <summary>
    /// Raised for a button of device lDeviceID; never raised here, as no device is present.
    /// </summary>
    public delegate void SPMEventButtonEventHandler(int lDeviceID, spmControlDeviceEvent eventId);

    public class SpeechMikeControlClass
    {
        private bool _initialized;
        private bool _active;

        public event SPMEventButtonEventHandler SPMEventButton;

        public void Initialize()
        {
            _initialized = true;
        }

        public void Activate()
        {
            if (!_initialized)
                throw new InvalidOperationException("SpeechMike control is not initialized.");
            _active = true;
        }

        public void Deactivate()
        {
            _active = false;
        }

        public void Deinitialize()
        {
            _active = false;
            _initialized = false;
        }

        /// <summary>
        /// Sets LED ledId of device deviceId. No device is present, so there is no LED to change.
        /// </summary>
        public void SetLED(int deviceId, int ledId, spmLEDColor color, spmLEDState state)
        {
            if (!_active)
                throw new InvalidOperationException("SpeechMike control is not active.");
        }
    }
}
