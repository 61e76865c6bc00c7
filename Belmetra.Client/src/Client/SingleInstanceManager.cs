using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belmetra.Client
{
	internal sealed class SingleInstanceManager : IDisposable
	{
		private readonly string _mutexName;
		private readonly string _pipeName;
		private Mutex _mutex;
		private bool _isFirstInstance;
		private CancellationTokenSource _cts;
		private bool _disposed;

		// Fires when another process forwards its args; runs on a background thread.
		public event Action<string[]> InstanceInvoked;

		public SingleInstanceManager(string appId)
		{
			// The user SID keeps the mutex and pipe names distinct per account; the user name is
			// the fallback when no SID is available.
			var sid = WindowsIdentity.GetCurrent().User?.Value
				   ?? Environment.UserName.Replace('\\', '_');

			_mutexName = "Belmetra_SI_Mutex_" + appId + "_" + sid;
			_pipeName = "Belmetra_SI_Pipe_" + appId + "_" + sid;
			Logger.Info($"SingleInstance: user={Environment.UserName} sid={sid} pipe={_pipeName}");
		}

		// Returns true if this process owns the mutex (first instance).
		public bool TryClaimFirstInstance()
		{
			// initiallyOwned false, then WaitOne(0): ownership is taken without blocking, and a
			// second launch sees false straight away.
			_mutex = new Mutex(false, _mutexName, out _);
			try
			{
				_isFirstInstance = _mutex.WaitOne(0);
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex, left by an instance that exited without releasing it, still
				// passes ownership to this thread.
				_isFirstInstance = true; // logic still works
			}

			if (_isFirstInstance)
			{
				_cts = new CancellationTokenSource();
				// Long-lived listener on the thread pool.
				_ = Task.Run(() => RunServerLoop(_cts.Token));
			}
			return _isFirstInstance;
		}

		// Sends args to the running first instance; call ONLY when TryClaimFirstInstance returned false.
		public void ForwardToFirstInstance(string[] args)
		{
			const int maxAttempts = 5;
			for (var attempt = 0; attempt < maxAttempts; attempt++)
			{
				try
				{
					using (var pipe = new NamedPipeClientStream(
						serverName: ".",
						pipeName: _pipeName,
						direction: PipeDirection.Out))
					{
						pipe.Connect(timeout: 2000);
						// Wire format: a 4-byte native-endian length, then the arguments joined
						// with NUL as UTF-8, e.g. ["a","b"] becomes 3 bytes, "a\0b".
						var bytes = Encoding.UTF8.GetBytes(string.Join("\0", args));
						var len = BitConverter.GetBytes(bytes.Length);
						pipe.Write(len, 0, len.Length);
						pipe.Write(bytes, 0, bytes.Length);
						pipe.Flush();
						break;
					}
				}
				catch (Exception ex) when (attempt < maxAttempts - 1)
				{
					// Race: another instance is starting but hasn't created the pipe listeners yet.
					// Retry with backoff
					Logger.Error($"SingleInstance: forward attempt {attempt + 1} failed, retrying", ex);
					// Backoff grows 200, 400, 600, 800 ms; the fifth failure goes to the last
					// handler and is only logged.
					Thread.Sleep(200 * (attempt + 1));
				}
				catch (Exception ex) // every retry was exhausted
				{
					Logger.Error("SingleInstance: could not forward args to first instance", ex);
				}
			}
		}

		private NamedPipeServerStream CreatePipe()
		{
			return new NamedPipeServerStream(
				pipeName: _pipeName,
				direction: PipeDirection.In,
				maxNumberOfServerInstances: 1,
				transmissionMode: PipeTransmissionMode.Byte,
				options: PipeOptions.Asynchronous);
		}

		//.ConfigureAwait(false) means the code after an await can run on any
		//thread, not the original app thread.
		private async Task<NamedPipeServerStream> CreatePipeWithRetryAsync(CancellationToken ct)
		{
			var attempt = 1;
			while (true)
			{
				try
				{
					return CreatePipe();
				}
				catch (Exception ex)
				{
					Logger.Error($"SingleInstance: failed to recreate pipe (attempt {attempt})", ex);
				}

				// Delay grows by 100 ms per attempt, capped at 2 s; cancelling throws
				// OperationCanceledException out of the loop.
				await Task.Delay(Math.Min(100 * attempt, 2000), ct).ConfigureAwait(false);
				attempt++;
			}
		}

		private async Task RunServerLoop(CancellationToken ct)
		{
			var pipe = CreatePipe();
			try
			{
				while (!ct.IsCancellationRequested)
				{
					try
					{
						await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

						using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
						{
							// A connected client that stalls longer than 30 s is dropped so the
							// next forwarder can get through.
							readCts.CancelAfter(TimeSpan.FromSeconds(30));
							var header = new byte[4];
							await pipe.ReadExactlyAsync(header, readCts.Token).ConfigureAwait(false);
							var length = BitConverter.ToInt32(header, 0);
							// Rejects a non-positive or over-64 KB length before allocating the
							// buffer.
							if (length <= 0 || length > 64 * 1024)
							{
								Logger.Error($"SingleInstance: unexpected payload length {length}, ignoring");
							}
							else
							{
								var payload = new byte[length];
								await pipe.ReadExactlyAsync(payload, readCts.Token).ConfigureAwait(false);

								var raw = Encoding.UTF8.GetString(payload).Split('\0');
								// Invoked on the pipe thread; handlers must marshal to the UI
								// thread themselves.
								InstanceInvoked?.Invoke(raw);
							}
						}
					}
					catch (OperationCanceledException) when (ct.IsCancellationRequested)
					{
						return; // app is shutting down
					}
					catch (OperationCanceledException)
					{
						Logger.Error("SingleInstance: connection idle past timeout, resetting");
					}
					catch (Exception ex)
					{
						Logger.Error("SingleInstance: pipe server error", ex);
					}

					// Disconnect for the next forwarder so the instance slot stays live.
					// Falls back to a fresh pipe if the reset throws
					if (ct.IsCancellationRequested) break;
					try
					{
						pipe.Disconnect();
					}
					catch (InvalidOperationException)
					{
						// nobody was connected; stream is still valid, keep it
					}
					catch (Exception ex)
					{
						Logger.Error("SingleInstance: failed to reset pipe, recreating", ex);
						pipe.Dispose();
						try
						{
							pipe = await CreatePipeWithRetryAsync(ct).ConfigureAwait(false);
						}
						catch (OperationCanceledException)
						{
							return; // shutting down
						}
					}
				}
			}
			finally
			{
				pipe.Dispose();
			}
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			_cts?.Cancel();
			if (_isFirstInstance)
			{
				// Only the owning thread may release; a release from another thread throws, and
				// that is swallowed.
				try { _mutex?.ReleaseMutex(); } catch { }
			}
			_mutex?.Dispose();
		}
	}
}
