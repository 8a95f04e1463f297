/*
 * Runs an action once a burst of events has died down. Callers call RegisterEvent per event and
 * Start once; a background thread wakes every interval and counts consecutive intervals with no
 * new event, invoking the action when the count reaches the threshold. The lock keeps both flags
 * consistent between callers and that thread.
 */
using System;
using System.Threading;

namespace DraleLio.Utils.TypeExtensions {
	public class PauseProcessor: IDisposable {
		private Action _process;
		private int _checkIntervalMillis;
		private int _numQuietPeriodsBeforeProcessing;
		private bool _useQuickPostProcessCheck;
		private object _eventFiredLockObj = new object();

		private bool _processPending;
		private bool _eventFired;
		private bool _started;
		private bool _disposed;


		public PauseProcessor(Action process, int checkIntervalMillis, int numQuietPeriodsBeforeProcessing,
				bool useQuickPostProcessCheck) {
			_process = process;
			// The check loop treats a sleep of 0 as quick post-process mode, which skips
			// quiet-period counting, so the normal interval must stay positive.
			_checkIntervalMillis = Math.Max(checkIntervalMillis, 1);		//Very small interval wont work (System.Threading.Thread.Sleep(0) means **don't** sleep)
			_numQuietPeriodsBeforeProcessing = numQuietPeriodsBeforeProcessing;
			_useQuickPostProcessCheck = useQuickPostProcessCheck;
		}


		public bool ProcessExecuted { get; private set; }


		/// <summary>
		/// Returns at once if already started or disposed. The flag is checked again under the lock
		/// so that only one caller launches the thread.
		/// </summary>
		public void Start() {
			if(_started || _disposed)
				return;
			lock(_eventFiredLockObj) {
				if(_started)
					return;
				_started = true;
			}
			var thread = new Thread(Check);
			thread.IsBackground = true;
			thread.Start();
		}


		public void RegisterEvent() {
			lock(_eventFiredLockObj) {
				_processPending = true;
				_eventFired = true;
			}
		}


		private void Check() {
			int sleepMillis = _checkIntervalMillis;
			bool eventFired;
			int numQuietPeriods = 0;

			while(!_disposed) {
				Thread.Sleep(sleepMillis);

				if(!_processPending) {
					numQuietPeriods = 0;
					sleepMillis = _checkIntervalMillis;
				}else{
					lock(_eventFiredLockObj) {
						eventFired = _eventFired;
						_eventFired = false;
					}

					if(sleepMillis != 0) {
						if(eventFired)
							numQuietPeriods = 0;
						else
							numQuietPeriods++;

						// With a threshold of 2, the check after an event resets the count to 0,
						// the next two quiet checks raise it to 1 and then 2, and the action runs.
						// A threshold of 0 or less runs it at the first check.
						if(numQuietPeriods < _numQuietPeriodsBeforeProcessing)
							continue;
					}

					ProcessExecuted = true;
					lock(_eventFiredLockObj) {
						_processPending = false;
						_eventFired = false;
					}

					if(!_disposed)
						_process?.Invoke();

					// Events that arrived during the action are then handled after a zero sleep,
					// without waiting out quiet periods. If none are pending, the next pass
					// restores the normal interval.
					if(_useQuickPostProcessCheck)
						sleepMillis = 0;

					numQuietPeriods = 0;
				}
			}
		}


		public void Dispose() {
			_disposed = true;
			_process = null;
		}
	}
}
