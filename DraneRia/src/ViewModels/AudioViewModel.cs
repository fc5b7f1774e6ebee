/*
 * Adapts an AudioRecorder to data binding for a dictation panel: play, record, stop, erase, wind
 * and the current and total position are exposed as properties and commands. The recorder's state
 * events set State, which then refreshes the button shapes, the availability flags and the
 * microphone level. A 40 ms timer keeps raising position change notifications for the whole life
 * of the object, while a separate 500 ms timer moves the position only between WindStart and
 * WindStop. Playback, recording and availability all depend on the main viewer model having a
 * current encounter.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using DraneRia.Audio;
using DraneRia.Layout;
using DraneRia.Forms;
using DraneRia.Utils;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace DraneRia.ViewModels
{
	public class AudioViewModel : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Mirrors the recorder's state, and is changed only through the State setter so that
		/// listeners are notified.
		/// </summary>
		private AudioState _audioState;

		private bool _isAudioAvailable;
		private bool _isPlayAvailable;
		private bool _isRecordAvailable;
		private bool _isWindAvailable;

		private Geometry _recordGeometry;
		private Geometry _playGeometry;
		private int _microphoneInputLevel;

		private readonly Timer _updateTimer;
		private readonly Timer _windTimer;
		/// <summary>
		/// Chosen by WindStart and read on every wind tick, so the direction holds until the next
		/// WindStart.
		/// </summary>
		private bool _windBackward;

		public AudioRecorder Recorder { get; private set; }

		/// <summary>
		/// Notifies the time properties only when loading succeeds, because a failed load leaves
		/// the old position and length in place.
		/// </summary>
		public bool Load(string filePath)
		{
			bool result = Recorder.Load(filePath);
			if (result)
			{
				OnPropertyChanged("TotalTime");
				OnPropertyChanged("CurrentTime");
			}
			
			return result;
		}

		public long CurrentTime
		{
			get { return Recorder.CurrentMilliseconds; }
			set
			{
				if (Recorder.CurrentMilliseconds != value)
				{
					Recorder.CurrentMilliseconds = value;
					OnPropertyChanged("CurrentTime");
				}
			}
		}

		public long TotalTime
		{
			get { return Recorder.TotalMilliseconds; }
		}

		/// <summary>
		/// Shows "current/total", or only the total once playback reaches the end; 65000 of 125000
		/// ms gives "1:05/2:05". The "m" format is the minutes component, so any hours are dropped:
		/// 3,700,000 ms shows as "1:40".
		/// </summary>
		public string TimeLine
		{
			get { return (CurrentTime != TotalTime ? TimeSpan.FromMilliseconds(CurrentTime).ToString(@"m':'ss") + "/" : "") + TimeSpan.FromMilliseconds(TotalTime).ToString(@"m':'ss"); }
		}

		public AudioState State
		{
			get { return _audioState; }
			private set
			{
				// Checks the old state before assigning, so the time properties are re-announced
				// only when leaving Record, which is when the recording's length can have changed.
				if (_audioState != value)
				{
					if (_audioState == AudioState.Record)
					{
						OnPropertyChanged("TotalTime");
						OnPropertyChanged("CurrentTime");
					}

					_audioState = value;
					OnPropertyChanged("State");
					OnPropertyChanged("IsRecording");
					((App) Application.Current).SpeechMikeControl.SetLedState(_audioState == AudioState.Record);
				}
			}
		}

		public bool IsAudioAvailable
		{
			get { return _isAudioAvailable; }
			private set
			{
				if (_isAudioAvailable == value)
					return;
				_isAudioAvailable = value;
				OnPropertyChanged("IsAudioAvailable");
			}
		}

		public bool IsPlayAvailable
		{
			get { return _isPlayAvailable; }
			private set
			{
				if (_isPlayAvailable == value)
				{
					return;
				}
				_isPlayAvailable = value;
				OnPropertyChanged("IsPlayAvailable");
			}
		}

		public bool IsRecordAvailable
		{
			get { return _isRecordAvailable; }
			private set
			{
				if (_isRecordAvailable == value)
				{
					return;
				}
				_isRecordAvailable = value;
				OnPropertyChanged("IsRecordAvailable");
			}
		}

		public bool IsWindAvailable
		{
			get { return _isWindAvailable; }
			private set
			{
				if (_isWindAvailable == value)
				{
					return;
				}
				_isWindAvailable = value;
				OnPropertyChanged("IsWindAvailable");
			}
		}


		public Geometry RecordGeometry
		{
			get { return _recordGeometry; }
			set
			{
				_recordGeometry = value;
				OnPropertyChanged("RecordGeometry");
			}
		}

		public Geometry PlayGeometry
		{
			get { return _playGeometry; }
			set
			{
				_playGeometry = value;
				OnPropertyChanged("PlayGeometry");
			}
		}

		public bool IsRecording
		{
			get { return State == AudioState.Record; }
		}

		public int MicrophoneInputLevel
		{
			get { return _microphoneInputLevel; }
			private set
			{
				if (_microphoneInputLevel != value)
				{
					_microphoneInputLevel = value;
					OnPropertyChanged("MicrophoneInputLevel");
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// The update timer runs from construction at 25 ticks a second, while the wind timer is
		/// created stopped and is started only by WindStart.
		/// </summary>
		public AudioViewModel()
		{
			Recorder = new AudioRecorder(Path.Combine(ConfigData.Instance.TempPath, "Dictations"));
			Recorder.StateChanging += RecorderStateChanged;
			Recorder.LevelChanging += SampleAggregator_MaximumCalculated;

			_updateTimer = new Timer(40);
			// System.Timers.Timer raises Elapsed on a thread-pool thread, so these notifications
			// do not come from the UI thread.
			_updateTimer.Elapsed += updateTimer_Elapsed;
			_updateTimer.Start();

			_windTimer = new Timer(500);
			_windTimer.Elapsed += _windTimer_Elapsed;
		}

		private void SampleAggregator_MaximumCalculated(object sender, SampleEventArgs e)
		{
			// Level samples are ignored unless recording, so the meter stays at zero during
			// playback.
			if (_audioState == AudioState.Record)
			{
				MicrophoneInputLevel = e.Sample;
			}
		}

		private void RecorderStateChanged(object sender, AudioRecorderStateEvent e)
		{
			// Resets the meter on every transition so it does not keep the last recorded peak. A
			// state not named below leaves State as it was, but the controls are still refreshed.
			MicrophoneInputLevel = 0;
			switch (e.State)
			{
				case WaveInOutState.Stopped:
					State = AudioState.Stop;
					break;
				case WaveInOutState.Playing:
					State = AudioState.Play;
					break;
				case WaveInOutState.Recording:
					State = AudioState.Record;
					break;
			}
			UpdateStateControls();
		}

		private void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			OnPropertyChanged("CurrentTime");
			OnPropertyChanged("TimeLine");
		}

		private void _windTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Wind();
		}

		public void UpdateAudioState()
		{
			IsAudioAvailable = AppManager.Instance.MainViewerModel.IsDictationAvail;
		}

		private void UpdateTimeControls()
		{
			OnPropertyChanged("CurrentTime");
			OnPropertyChanged("TotalTime");
			OnPropertyChanged("TimeLine");
		}

		/// <summary>
		/// Called after every state change and on Reset, because the State setter itself does not
		/// update the shapes or the flags.
		/// </summary>
		private void UpdateStateControls()
		{
			switch (_audioState)
			{
				case AudioState.Stop:
					RecordGeometry = Geometry.Parse("M 0,0 A 5,5 12 1 1 1,1 Z");
					PlayGeometry = Geometry.Parse("M 0,0 L 1,1 L 0,2 Z");
					break;
				case AudioState.Record:
					RecordGeometry = Geometry.Parse("M0.5,0.5 L804.5,0.5 L804.5,403.5 L0.5,403.5 z");
					PlayGeometry = Geometry.Parse("M 0,0 h 1 v 1 h -1 Z M 2,0 h 1 v 1 h -1 Z");
					break;
				case AudioState.Play:
					RecordGeometry = Geometry.Parse("M 0,0 A 5,5 12 1 1 1,1 Z");
					PlayGeometry = Geometry.Parse("M 0,0 h 1 v 1 h -1 Z M 2,0 h 1 v 1 h -1 Z");
					break;
			}
				// Playing and recording exclude each other: play is blocked while recording,
				// record is blocked while playing, and winding needs only an encounter.
				IsPlayAvailable = AppManager.Instance.MainViewerModel.Current != null && Recorder.State != WaveInOutState.Recording;
				IsRecordAvailable = AppManager.Instance.MainViewerModel.Current != null && Recorder.State != WaveInOutState.Playing;
				IsWindAvailable = AppManager.Instance.MainViewerModel.Current != null;
				MicrophoneInputLevel = 0;
		}

		/// <summary>
		/// Applies one step at once so a short press still moves the position, then repeats every
		/// 500 ms until WindStop.
		/// </summary>
		public void WindStart(bool backWard = false)
		{
			_windBackward = backWard;
			Wind();
			_windTimer.Start();
		}

		private void Wind()
		{
			// Each tick moves three times the timer interval, 1500 ms, so the position advances at
			// three times real speed; from 10000 ms, a forward tick gives 11500 and a backward one
			// gives 8500.
			Recorder.CurrentMilliseconds = Recorder.CurrentMilliseconds + (long)((_windBackward ? -3 : 3)*_windTimer.Interval);

			OnPropertyChanged("CurrentTime");
			OnPropertyChanged("TimeLine");
		}

		/// <summary>
		/// Builds the upload path in a folder named for the day, as ClientId_E_EncounterId.mp3,
		/// adding _1, _2 and so on until no file has that name. If 7_E_42.mp3 exists, the result is
		/// 7_E_42_1.mp3. The folder is created only after the name is chosen, and null is returned
		/// without a current encounter.
		/// </summary>
		private string GetMp3FileName()
		{
			
			if (AppManager.Instance.MainViewerModel.Current == null)
			{
				return null;
			}
			string subhome = Path.Combine(ConfigData.Instance.FilesToUploadFolder, DateTime.Now.ToString("yyyyMMdd"));
			int n = 0;
			string path;
			do
			{
				path = Path.Combine(subhome, ((App) Application.Current).User.ClientId.ToString() + "_E_" + DraneRia.Layout.AppManager.Instance.MainViewerModel.Current.EncounterId.ToString() + (n > 0 ? "_" + n.ToString() : "") + ".mp3"); ;
				n++;
			} while (File.Exists(path));
			if (!Directory.Exists(subhome))
			{
				Directory.CreateDirectory(subhome);
			}
			return path;
		}

		public void Reset()
		{
		    // Forces Stop after reinitialising so the state and controls match the empty recorder
		    // even if no state event follows.
		    Recorder.Init();
			State = AudioState.Stop;
			UpdateStateControls();
			UpdateTimeControls();
		}

		public void Play()
		{
			AppManager.LogInfo("Start/Stop Play Press");
			if (AppManager.Instance.MainViewerModel.Current != null)
			{
				if (Recorder.State == WaveInOutState.Stopped)
				{
					// Pressing play within 300 ms of the end would finish at once, so it moves
					// back 5 s first: at 59800 of 60000 ms playback starts at 54800.
					if (Recorder.TotalMilliseconds - Recorder.CurrentMilliseconds < 300)
						Recorder.CurrentMilliseconds -= 5000;
					try
					{
						// A device failure is shown to the user and logged instead of being
						// thrown, and the state stays as it was.
						Recorder.Play();
					}
					catch (Exception ex)
					{
						MessageDialogs.Show(((App)System.Windows.Application.Current).ActiveWindow,
							"Playing audio device is not functioning properly. Please check your playing device settings and try again.", "Error", MessageBoxButton.OK,
							MessageBoxImage.Exclamation);
						AppManager.LogError("Recorder.Play", ex);
					}
				}
				else
				{
					Recorder.Stop();
				}
				UpdateTimeControls();
			}
		}

		public void Record()
		{
			AppManager.LogInfo("Start/Stop Record Press");
			var encounter = AppManager.Instance.MainViewerModel.Current;
			// Recording needs both dictation to be available and a current encounter, because the
			// recording is tied to the client and the encounter.
			if (AppManager.Instance.MainViewerModel.IsDictationAvail && encounter != null)
			{
				if (Recorder.State == WaveInOutState.Stopped)
				{
					try
					{
						Recorder.Record(((App)System.Windows.Application.Current).User.ClientId, encounter.EncounterId);
					}
					catch (Exception ex)
					{
						MessageDialogs.Show((Window)AppManager.Instance.LastActiveWorkspace,
							"Recording audio device is not functioning properly.\nPlease check your recording device settings and try again.", "Error", MessageBoxButton.OK,
							MessageBoxImage.Exclamation);
						AppManager.LogError("Recorder.Record", ex);
					}
				}
				else
				{
					Recorder.Stop();
				}
				UpdateTimeControls();
			}
		}

		public void Stop()
		{
			AppManager.LogInfo("Stop Press");
			Recorder.Stop();
		}

		public void EraseRecord()
		{
			AppManager.LogInfo("Erase Press");
			// Only an explicit OK resets; Cancel or closing the dialog keeps the recording.
			if (MessageDialogs.Show(((App)System.Windows.Application.Current).ActiveWindow,
							"Are you sure you want to reset audio?", "Warning", MessageBoxButton.OKCancel,
							MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				return;
			}
			Reset();
		}

		public void WindStop()
		{
			_windTimer.Stop();
		}

		public void PlayStopToggle()
		{
			switch (State)
			{
				// While recording, the recording is stopped first and playback is then started.
				case AudioState.Record:
					Stop();
					Play();
					break;
				case AudioState.Stop:
					Play();
					break;
				case AudioState.Play:
					Stop();
					break;
			}
		}

		public string GetMp3File()
		{
			return Recorder.ConvertToMp3(GetMp3FileName(), "Encounter " + DraneRia.Layout.AppManager.Instance.MainViewerModel.Current.EncounterId.ToString(), ((App)System.Windows.Application.Current).User.UserName, "Zalvovel Radiology Viewer", DateTime.Now.Year, "");
		}

		/// <summary>
		/// Both timers are stopped before the recorder is disposed, so no further tick raises
		/// notifications or moves the recorder's position.
		/// </summary>
		public void Dispose()
		{
			_updateTimer.Stop();
			_windTimer.Stop();
			Recorder.Dispose();
		}
	}
}
