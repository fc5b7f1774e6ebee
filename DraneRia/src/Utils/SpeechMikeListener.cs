/*
 * Connects the buttons of a SpeechMike dictation device to the application. When a settings window
 * is set through SetCommandWindow, button events go to it. Otherwise an event is handled only when
 * the app is initialized, no modal is open and no plugin claims it. The toolbar then gets first
 * refusal, and the remaining events drive audio playback, recording, winding or field navigation.
 * The device LEDs switch together, and Dispose shuts the control down once.
 */
using System;
using System.Linq;
using System.Windows;
using PIA.SpMikeCtrl;
using DraneRia.Forms;
using DraneRia.Layout;
using DraneRia.ViewModels;
using DraneRia.PluginInterface;

namespace DraneRia.Utils
{
    public class SpeechMikeListener: IDisposable
    {
        #region MEMBERS
        private PIA.SpMikeCtrl.SpeechMikeControlClass _control;
        private Settings _cmdWindow;
        private bool _isDisposing;
        private int _pressRecordCount;
        /// <summary>
        /// Events in this list are never forwarded to the command window.
        /// </summary>
        private readonly spmControlDeviceEvent[] _audioButtons =
        {
            spmControlDeviceEvent.spmDevEvtRecord,
        };
        /// <summary>
        /// Serializes the toolbar and audio handling of button events.
        /// </summary>
        private object _lock = new object();

        #endregion

        #region PROPS

        /// <summary>
        /// False when the device failed to start, and after Dispose; SetLEDs does nothing while it
        /// is false.
        /// </summary>
        public bool IsAvaliable { get; private set; }

        #endregion

        /// <summary>
        /// Creates the device control and listens to its buttons. IsAvaliable is set only when the
        /// control initializes and activates; a failure is logged.
        /// </summary>
        public SpeechMikeListener()
        {
            try
            {
                _control = new SpeechMikeControlClass();
                _control.SPMEventButton += SPMEventButton;
                _control.Initialize();
                _control.Activate();
                IsAvaliable = true;
            }
            catch (Exception ex)
            {
                // After a failure IsAvaliable stays false; if the control object was created
                // before the failure, Dispose still deactivates it.
                AppManager.LogError("SpeechMike init", ex);
            }
        }
    #region METHODS

        private void SetLEDs(bool on = true)
        {
            try
            {
                if (IsAvaliable)
                {
                    // All three LEDs, indices 0 to 2 of device 0, switch together to the same
                    // state.
                    spmLEDState newState = (on ? spmLEDState.spmLEDStateOn : spmLEDState.spmLEDStateOff);
                    _control.SetLED(0, 0, spmLEDColor.spmLEDColorRGB, newState);
                    _control.SetLED(0, 1, spmLEDColor.spmLEDColorRGB, newState);
                    _control.SetLED(0, 2, spmLEDColor.spmLEDColorRGB, newState);
                }
            }
            catch (Exception ex)
            {
                // LED failures are logged, not thrown.
                AppManager.LogError("SpeechMike set LED", ex);
            }
        }
        public void SetLedState(bool state)
        {
            SetLEDs(state);
        }

        public void SetCommandWindow(Settings window)
        {
            _cmdWindow = window;
        }
        
        #endregion

        #region PRIVILEGED
        private AppManager Manager
        {
            get { return AppManager.Instance; }
        }

        public void Dispose()
        {
            // The flag makes repeat calls return at once.
            if (_isDisposing) return;
            _isDisposing = true;
            if (_control != null)
            {
                // Cleared before shutdown so later SetLEDs calls no longer touch the control.
                IsAvaliable = false;
                try
                {
                    _control.Deactivate();
                    _control.Deinitialize();
                }
                catch (Exception ex)
                {
                    AppManager.LogError("SpeechMike dispose", ex);
                }
            }
        }

        private void SPMEventButton(System.Int32 ldeviceid, spmControlDeviceEvent eventid)
        {
            var wnd = _cmdWindow;
            if (wnd != null)
            {
                // While a command window is set, only events whose name contains Pressed and that
                // are not in _audioButtons are forwarded. Every event returns here without
                // reaching the toolbar or audio handling.
                if (!_audioButtons.Contains(eventid) && eventid.ToString("G").IndexOf("Pressed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    wnd.SpeechMikePressed(eventid);
                }
                return;
            }

            var m = Manager;
            // A plugin that returns true from PluginInstance.Action consumes the event.
            if (m == null || !m.IsInitialized || m.IsAnyModalOpened() || PluginInstance.Action(PluginAction.SpeechMikeButtonPressed, (int)eventid))
                return;

            lock (_lock)
            {
                // The toolbar handles the event first; the switch runs only when ToolBarSMCommand
                // returns false.
                if (!m.ToolbarViewModel.ToolBarSMCommand(eventid))
                {
                    switch (eventid)
                    {
                        case spmControlDeviceEvent.spmDevEvtRecordReleased:
                        case spmControlDeviceEvent.spmDevEvtRecordToggleReleased:
                        case spmControlDeviceEvent.spmDevEvtPlayReleased:
                        case spmControlDeviceEvent.spmDevEvtPlayToggleReleased:
                        case spmControlDeviceEvent.spmDevEvtStopReleased:
                            //Do nothing
                            break;
                        case spmControlDeviceEvent.spmDevEvtStop:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                if (m.ToolbarViewModel.ContinueRecordOnRecordButtonReleased)
                                {
                                    // With ContinueRecordOnRecordButtonReleased, _pressRecordCount
                                    // toggles between 0 and 1, so only every second Stop stops
                                    // audio: starting from 0, the first Stop sets 1 and does
                                    // nothing, and the second sets 0 and stops.
                                    this._pressRecordCount = (this._pressRecordCount + 1) % 2;
                                    if (this._pressRecordCount == 0)
                                        m.AudioViewModel.Stop();
                                }
                                else
                                {
                                    m.AudioViewModel.Stop();
                                }
                            }
                            break;
                        case spmControlDeviceEvent.spmDevEvtPlay:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                // Play resets the Stop counter in either case and restarts
                                // playback only when it is not already playing.
                                if (m.AudioViewModel.State != AudioState.Play)
                                {
                                    m.AudioViewModel.Stop();
                                    m.AudioViewModel.Play();            // In playmode is better to ignore repeated PRESSED throwed when button is held
                                }
                                this._pressRecordCount = 0;
                            }
                            break;
                        case spmControlDeviceEvent.spmDevEvtRecord:
                            // Recording starts only when it is not already running, so a repeated
                            // event does not restart it.
                            if (m.ToolbarViewModel.UseSpeechMike && m.AudioViewModel.State != AudioState.Record)
                                m.AudioViewModel.Record();
                            break;
                        case spmControlDeviceEvent.spmDevEvtAdvanceBack:
                        case spmControlDeviceEvent.spmDevEvtAdvanceForward:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                m.AudioViewModel.Stop();
                                // Winding starts on the press and ends on the matching Released
                                // event below; the argument is true for AdvanceBack.
                                m.AudioViewModel.WindStart(eventid == spmControlDeviceEvent.spmDevEvtAdvanceBack);
                            }
                            else if (m.ToolbarViewModel.UseFieldNavigation && m.TypingWindow.IsTypingInit)
                            {
                                // Without SpeechMike audio, these buttons move between fields in
                                // the typing window: 1 for forward, 2 for back.
                                int type = (eventid == spmControlDeviceEvent.spmDevEvtAdvanceForward ? 1 : 2);

                                m.TypingWindow.BrowserWrapper.InvokeVoid("MoveField", new object[] { type, false, false });
                            }
                            break;
                        case spmControlDeviceEvent.spmDevEvtAdvanceBackReleased:
                        case spmControlDeviceEvent.spmDevEvtAdvanceForwardReleased:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                m.AudioViewModel.WindStop();
                            }
                            break;
                        case spmControlDeviceEvent.spmDevEvtRecordToggle:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                // Toggle events also reset the Stop counter, so the next Stop
                                // pairing starts afresh.
                                this._pressRecordCount = 0;
                                m.AudioViewModel.Stop();                //Speech event recorded while recording/playing. Always stop first
                            }
                            break;
                        case spmControlDeviceEvent.spmDevEvtPlayToggle:
                            if (m.ToolbarViewModel.UseSpeechMike)
                            {
                                this._pressRecordCount = 0;
                                m.AudioViewModel.PlayStopToggle();
                            }
                            break;
                    }
                }
            }
        }
    }
#endregion

}
