namespace TorneVex;

static class Program {
	[STAThread]
	static void Main() {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		string appDir = AppContext.BaseDirectory;
		// The marker file's presence selects first-run test mode. The suffix gives that mode its
		// own mutex and restore-event names.
		bool testFirstRun = System.IO.File.Exists(System.IO.Path.Combine(appDir, "first-run-test.mode"));
		string suffix = testFirstRun ? ".FirstRunTest" : "";
		// Single-instance guard (per-mode, so a first-run Test instance and a normal instance can coexist):
		// the second launch just signals the running one to surface itself and exits.
		var mutexName = @"Local\TorneVex.SingleInstance" + suffix;
		var restoreEventName = @"Local\TorneVex.Restore" + suffix;
		using (var mutex = new Mutex(true, mutexName, out bool isFirst)) {
			if (!isFirst) {
				SignalExistingInstance(restoreEventName);
				return;
			}
			// AutoReset means each Set wakes a single wait, so one second launch produces one
			// restore.
			using var restoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset, restoreEventName);
			var mainForm = new MainForm(testFirstRun);
			System.Threading.Tasks.Task.Run(() => WaitForRestoreRequests(restoreEvent, mainForm));
			try {
				Application.Run(mainForm);
			} finally {
				mutex.ReleaseMutex();
			}
		}
	}

	static void SignalExistingInstance(string eventName) {
		// Ten tries at 100 ms give the running instance about one second to create its event.
		// After that this launch exits without signalling.
		for (int attempt = 0; attempt < 10; ++attempt) {
			try {
				using var restoreEvent = System.Threading.EventWaitHandle.OpenExisting(eventName);
				restoreEvent.Set();
				return;
			} catch (System.Threading.WaitHandleCannotBeOpenedException) {
				// The existing process can acquire its single-instance mutex moments before creating its restore
				// event. A few short retries cover that window.
				System.Threading.Thread.Sleep(100);
			}
		}
	}

	static void WaitForRestoreRequests(EventWaitHandle restoreEvent, MainForm mainForm) {
		while (!mainForm.IsDisposed) {
			try {
				restoreEvent.WaitOne();
				if (mainForm.IsDisposed) break;
				// BeginInvoke needs a window handle, so wait up to 20 × 50 ms = 1 s for it to
				// exist.
				for (int handleAttempt = 0; handleAttempt < 20 && !mainForm.IsHandleCreated; ++handleAttempt)
					System.Threading.Thread.Sleep(50);
				if (!mainForm.IsHandleCreated || mainForm.IsDisposed) break;
				mainForm.BeginInvoke((Action)mainForm.RestoreFromExternalLaunch);
			} catch (ObjectDisposedException) {
				break;
			} catch (InvalidOperationException) {
				break;
			}
		}
	}
}
