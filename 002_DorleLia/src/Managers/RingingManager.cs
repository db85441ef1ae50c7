/*
 * Plays ring tones that match the current set of calls. Start runs RingingLoop on a background
 * thread. Every 200 ms that loop reads the active calls and picks a plain ring, a double-call ring
 * or silence. It stops any sound that is playing through m_stopRinging, waits for
 * m_ringingLoopStart to fall, then raises OnRingingChangeState. MakeRinging plays a looping WAV
 * file, or a single bip through MakeBip, on a task that keeps m_ringingLoopStart true while it
 * plays and ends its loop once m_stopRinging is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DorleLia.Constantes;
using DorleLia.Managers;
using DorleLia.Tools;

namespace DorleLia.Managers
{
    public class RingingManager : Singleton<RingingManager>, IDisposable
	{
		// Predicat static
		public static readonly object RingingLoopLocked = new object();

		// Thread
		private Thread m_ringingStateLoop;
		/// <summary>
		/// True while the state loop should keep polling. Start refuses to run a second time while
		/// it is set, and the loop clears it on any exception, which ends the loop.
		/// </summary>
		private bool m_loopIsRuning;

		// Tache sonnerie
		private Task m_ringingLoop;
		/// <summary>
		/// True from the start of a MakeRinging task until its sound has stopped or failed.
		/// RingingLoop waits for it to fall, so the next event is raised only after the previous
		/// sound has ended.
		/// </summary>
		private bool m_ringingLoopStart;
		/// <summary>
		/// Set by RingingLoop to end the playback loop in MakeRinging. It is cleared just before an
		/// event is raised, so that playback started for that event can run.
		/// </summary>
		private bool m_stopRinging;

		#region Event
		/// <summary>
		/// Raised by RingingLoop with the first active call, the simple and double flags, and a
		/// last flag that is true only for the one-bip double-call case.
		/// </summary>
		public event EventHandler<RingingEventArgs> OnRingingChangeState;
		private void RaiseRingingChangeState(RingingEventArgs e)
		{
			OnRingingChangeState?.Invoke(this, e);
		}
		#endregion

		/* UTILES */

		private bool m_doubleCallRing;
		/// <summary>
		/// The current ring mode. Every assignment sets at most one of the two flags to true.
		/// </summary>
		private bool m_simpleCallRing;
		/// <summary>
		/// Set when the mode changed and an event is still owed. It is cleared once the event is
		/// raised, or when ringing stops without a new mode.
		/// </summary>
		private bool m_needToBeChanged;

		#region Constructeur

		public RingingManager()
			: base()
		{
			IsInitialized = true;
		}
		#endregion

		/// <summary>
		/// Resets the running and disposed flags, so the same singleton can be started and disposed
		/// again after Dispose.
		/// </summary>
		public RingingManager Initialize()
		{
			IsInitialized = true;
			m_loopIsRuning = false;
			disposedValue = false;
			return this;
		}

		public bool RingingLoopStart
		{
			get
			{
				return m_ringingLoopStart;
			}
		}

		public void Start()
		{
		    if (m_loopIsRuning) { Manager.Console.SendMessage(LogLevel.Debug, "Impossible de démarrer le thread de sonnerie car il est en cours d'execution.", LogType.Ringing); return; }

            m_loopIsRuning = true;
            // A background thread, so it does not keep the process alive.
            m_ringingStateLoop = new Thread(new ThreadStart(RingingLoop));
            m_ringingStateLoop.Name = "RingingLoop()";
            m_ringingStateLoop.IsBackground = true;
            m_ringingStateLoop.Priority = ThreadPriority.Normal;
            m_ringingStateLoop.Start();
        }

		public void StopStateLoop()
		{
		    if (!m_loopIsRuning) { Manager.Console.SendMessage(LogLevel.Debug, "Impossible d'arréter le thread car il n'est pas en cours d'execution.", LogType.Ringing); return; }

            // Clearing the flag first lets the loop leave its while on its next pass.
            m_loopIsRuning = false;
            m_ringingStateLoop.Join();
            m_ringingStateLoop.Abort();
        }

		public void MakeRinging(bool isDoubleCall, bool oneBip)
		{
		    // Waits for the previous playback task before replacing it, so only one task handle is
		    // kept.
		    if (m_ringingLoop != null)
		    {
		        m_ringingLoop.Wait();
		        m_ringingLoop.Dispose();
		    }

            m_ringingLoop = Task.Factory.StartNew(async () =>
            {
                // A pool thread keeps its name, and a name can be set only once.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "MakeRinging()";
                m_ringingLoopStart = true;

                Manager.Console.SendMessage(LogLevel.Call, "Lancement de la sonnerie", LogType.Ringing);
                if (Manager.Config == null)
                {
                    Manager.Console.SendMessage(LogLevel.Error, "[MakeRinging] Manager.Config is not initialized", LogType.Manager);
                }

                try
                {
                    if (oneBip)
                    {
						MakeBip();
                    }
					else
					{
						// The personal file is used only when the config exists,
						// UsePersonalRinging is true and the file is on disk. For example, with
						// UsePersonalRinging true but the file missing, RINGING_SOUND is played.
						String path = (Manager.Config != null && Manager.Config.UsePersonalRinging.HasValue && Manager.Config.UsePersonalRinging.Value 
																					? (File.Exists(Manager.Config.RingingFileUri)) 
																					? Manager.Config.RingingFileUri : FileUri.RINGING_SOUND : FileUri.RINGING_SOUND); // Music de sonnerie du poste
						// A double call overrides any personal file with the lower tone.
						if (isDoubleCall)
						{
							path = FileUri.RINGING_SOUND_LOWER; // Music de sonnerie pour le double appel
						}

						using (WaveFileReader reader = new WaveFileReader(path))
						{
							using (LoopStream loopStream = new LoopStream(reader))
							{
								using (WaveOutEvent outEvent = new WaveOutEvent())
								{
									VolumeSampleProvider volume = new VolumeSampleProvider(loopStream.ToSampleProvider());
									// Volume comes from OutputRingingVolume, or 0.5 when the
									// config or the value is absent. Device 0 is used when no
									// ringing device is set.
									volume.Volume = Manager.Config != null && Manager.Config.OutputRingingVolume.HasValue ? Manager.Config.OutputRingingVolume.Value : 0.5f;
									// Looping keeps the state at Playing, so the loop below ends
									// when m_stopRinging is set or when playback stops some other
									// way.
									loopStream.EnableLooping = true;

									outEvent.DeviceNumber = Manager.Config != null && Manager.Config.RingingDevice != null ? Manager.Config.RingingDevice.m_idNAudio : 0;
									outEvent.Init(volume);
									outEvent.Play();

									while (outEvent.PlaybackState == PlaybackState.Playing)
									{
										// Polls every 10 ms. Leaving the using blocks then stops
										// and releases the output, the loop stream and the reader.
										await Task.Delay(10);
										if (m_stopRinging)
										{
											break;
										}
									}
								}
							}
						}
					}

                    // The state loop waits on this flag before it raises the next event, so it
                    // must go false once playback has stopped, or has failed.
                    m_ringingLoopStart = false;
                }
                catch (Exception e)
                {
                    // The flag is cleared on failure too, so RingingLoop does not wait forever.
                    m_ringingLoopStart = false;
                    Manager.Console.SendMessage(LogLevel.Debug, e.ToString(), LogType.Ringing);
                }
            });
        }

		/// <summary>
		/// Plays one bip without blocking. The output and reader are disposed from PlaybackStopped,
		/// and m_ringingLoopStart is cleared at once, not when the bip ends.
		/// </summary>
		public void MakeBip()
		{
			string path = FileUri.BIP_CLOSE_CALL; // Music de sonnerie du poste

			WaveFileReader reader = new WaveFileReader(path);
			VolumeSampleProvider volume = new VolumeSampleProvider(reader.ToSampleProvider());
			volume.Volume = Manager.Config != null && Manager.Config.OutputRingingVolume.HasValue ? Manager.Config.OutputRingingVolume.Value : 0.5f;

			WaveOutEvent outEvent = new WaveOutEvent();
			outEvent.DeviceNumber = Manager.Config != null && Manager.Config.RingingDevice != null ? Manager.Config.RingingDevice.m_idNAudio : 0;
			outEvent.Init(volume);
			outEvent.Play();

			outEvent.PlaybackStopped += (sender, args) =>
			{
				outEvent.Dispose();
				reader.Dispose();
			};

			m_ringingLoopStart = false;
		}

		private async void RingingLoop()
		{
		    while (m_loopIsRuning)
		    {
		        try
		        {
		            await Task.Delay(200);

		            List<Call> calls;
		            Manager.Call.GetActiveCalls(out calls);

		            // A null list is treated as an error, which ends the loop through the catch
		            // below.
		            if (calls == null) { throw new Exception("Call list is null"); }

		            bool callOutboundExist = calls.Find(call => call.CallDirection == CallDirection.Outbound) != null;
		            // True when any call is connected, held or outbound.
		            bool callInComExist = calls.Find(call => call.CallState == CallState.Confirmed || call.CallState == CallState.Hold || call.CallDirection == CallDirection.Outbound) != null && !(calls.Count < 1);
		            // True when all calls are inbound and still ringing (Early or Disconnected).
		            // An empty list would also give true, but that case is handled just below.
		            bool onlyRinging = calls.All(call => call.CallDirection == CallDirection.Inbound && (call.CallState == CallState.Disconnected || call.CallState == CallState.Early));
		            bool callInRinging = calls.Find(call => call.CallDirection == CallDirection.Inbound && (call.CallState == CallState.Disconnected || call.CallState == CallState.Early)) != null;

		            // No calls: both modes are cleared and any sound is stopped, with no event.
		            if (calls.Count == 0)
		            {
		                m_doubleCallRing = false;
		                m_simpleCallRing = false;

		                m_stopRinging = true;
		                continue;
		            }

		            // An inbound call is ringing. Double mode is chosen when another call is
		            // outbound, connected or held, otherwise simple mode. Example: one Early
		            // inbound call plus one Confirmed call gives callOutboundExist false,
		            // onlyRinging false and callInComExist true, so the third test switches to
		            // double. Each test fires only when the mode differs, so a steady state raises
		            // nothing.
		            if (callInRinging)
		            {
		                if (callOutboundExist && !m_doubleCallRing)
		                {
		                    m_simpleCallRing = false;
		                    m_doubleCallRing = true;

		                    m_needToBeChanged = true;
		                    m_stopRinging = true;
		                }

		                if (onlyRinging && !callOutboundExist && !m_simpleCallRing)
		                {
		                    m_simpleCallRing = true;
		                    m_doubleCallRing = false;

		                    m_needToBeChanged = true;
		                    m_stopRinging = true;
		                }

		                if (callInComExist && !m_doubleCallRing)
		                {
		                    m_simpleCallRing = false;
		                    m_doubleCallRing = true;

		                    m_needToBeChanged = true;
		                    m_stopRinging = true;
		                }
		            } else
		            {
		                // Nothing is ringing but a call is up: the current ring is stopped and no
		                // event is owed.
		                if (callInComExist)
		                {
		                    if (m_simpleCallRing || m_doubleCallRing)
		                    {
		                        m_needToBeChanged = false;
		                        m_simpleCallRing = false;
		                        m_doubleCallRing = false;

		                        m_stopRinging = true;
		                    }
		                }

		                if (callOutboundExist)
		                {
		                    if (m_simpleCallRing || m_doubleCallRing)
		                    {
		                        m_needToBeChanged = false;
		                        m_simpleCallRing = false;
		                        m_doubleCallRing = false;

		                        m_stopRinging = true;
		                    }
		                }
		            }

					if (!m_needToBeChanged)
					{
						continue;
					}

					// Waits for the sound stopped above to end before the next one is requested.
					while (m_ringingLoopStart)
					{
						await Task.Delay(100);
					}

					// A double ring needs RingingDuringCallType. With no config both double tests
					// fail, no event is raised and m_needToBeChanged stays set, so the choice is
					// tried again on the next pass.
					if (((callInComExist | callOutboundExist) && (m_needToBeChanged && m_doubleCallRing)) && Manager.Config?.RingingDuringCallType == RingDuringCallType.MultipleBip)
					{
						m_stopRinging = false;
						m_simpleCallRing = false;
						m_doubleCallRing = true;
						m_needToBeChanged = false;

						Manager.Console.SendMessage(LogLevel.Call, "Lancement de la sonnerie sur double appels", LogType.Ringing);
						RaiseRingingChangeState(new RingingEventArgs(calls.First(), m_simpleCallRing, m_doubleCallRing, false));
					}
					else if (((callInComExist | callOutboundExist) && (m_needToBeChanged && m_doubleCallRing)) && Manager.Config?.RingingDuringCallType == RingDuringCallType.OneBip)
					{
						m_stopRinging = false;
						m_simpleCallRing = false;
						m_doubleCallRing = true;
						m_needToBeChanged = false;

						Manager.Console.SendMessage(LogLevel.Call, "Lancement de la sonnerie sur double appels avec un seul Bip", LogType.Ringing);
						// The last argument true marks the one-bip case.
						RaiseRingingChangeState(new RingingEventArgs(calls.First(), m_simpleCallRing, m_doubleCallRing, true));
					}
					else if (onlyRinging && (m_needToBeChanged && m_simpleCallRing))
					{
						m_stopRinging = false;
						m_simpleCallRing = true;
						m_doubleCallRing = false;
						m_needToBeChanged = false;

						Manager.Console.SendMessage(LogLevel.Call, "Lancement de la sonnerie classique", LogType.Ringing);
						RaiseRingingChangeState(new RingingEventArgs(calls.First(), m_simpleCallRing, m_doubleCallRing, false));
					}

					calls = null;
				}
				catch (Exception exception)
		        {
		            Manager.Console.SendMessage(LogLevel.Error, "Erreur dans la boucle de sonnerie : " + exception, LogType.Ringing);
		            // Any error ends polling, and Start must be called again to resume.
		            m_loopIsRuning = false;
		        }
		    }

		    m_loopIsRuning = false;
		}

		#region IDisposable Support
		private bool disposedValue = false; // Pour détecter les appels redondants

		/// <summary>
		/// Stops the polling thread first, then waits for any playing task, drops all subscribers
		/// and resets the flags.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposedValue) return;
			if (disposing)
			{
				m_loopIsRuning = false;
				if (m_ringingStateLoop != null)
				{
					m_ringingStateLoop.Join();
					m_ringingStateLoop.Abort();
				}

				if (m_ringingLoopStart && m_ringingLoop != null)
				{
					m_ringingLoopStart = false;
					m_stopRinging = false;

					m_ringingLoop.Wait();
					m_ringingLoop.Dispose();
				}

				// Removes every subscriber so no event follows disposal.
				OnRingingChangeState = null;

				// Variable d'attente
				m_stopRinging = true;
				m_doubleCallRing = false;
				m_simpleCallRing = false;
				m_needToBeChanged = true;
			}
			// When disposing, m_loopIsRuning is already false here, so this call only logs and
			// returns.
			StopStateLoop();
			IsInitialized = false;
			// Later Dispose calls return at the top.
			disposedValue = true;

		}

		/// <summary>
		/// Disposer l'instance
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
