/*
 * Reports simulated install progress until the real outcome is known. Start runs a loop on a pool
 * thread that, every 300 ms, moves the value 1/20 of the remaining way toward 1.0 and passes it to
 * the callback, stopping near 0.90 or on cancellation. Complete cancels under the shared lock and
 * then reports 1.0, so no loop value follows it. Failed only cancels, and Dispose cancels if still
 * needed and then releases the token source.
 */
using System;

namespace DalveLio.Core.Install
{
    internal class InstallProgressSimulator : IDisposable
    {
        private readonly Action<double> _progressChangedAction;
        private readonly System.Threading.CancellationTokenSource _CTS;
        private readonly object _lock = new object();

        public InstallProgressSimulator(Action<double> progressChangedAction)
        {
            this._CTS = new System.Threading.CancellationTokenSource();
            this._progressChangedAction = progressChangedAction;
        }

        public async void Start()
        {
            if (this._progressChangedAction == null)
            {
                return;
            }

            await System.Threading.Tasks.Task.Run(() =>
            {
                double currentProgress = 0.0;

                while (true)
                {
                    try
                    {
                        System.Threading.Thread.Sleep(300);
                    }
                    catch
                    {
                        break;
                    }

                    if (this._CTS.IsCancellationRequested || currentProgress >= 0.90)
                    {
                        break;
                    }

                    // controls speed of progress (smaller, faster)
                    var progressStep = (1 - currentProgress) / 20.0;
                    currentProgress += progressStep;

                    lock (_lock)
                    {
                        // Checked again under the lock, so no value follows the 1.0 of Complete.
                        if (this._CTS.IsCancellationRequested)
                        {
                            break;
                        }

                        _progressChangedAction?.Invoke(currentProgress);
                    }
                }
            });
        }

        public void Complete()
        {
            // Cancelling under the lock lets a report already in progress finish first; 1.0 is
            // reported after the lock is released.
            lock (_lock)
            {
                this._CTS.Cancel();
            }

            this._progressChangedAction?.Invoke(1.0);
        }

        public void Failed()
        {
            this._CTS.Cancel();
        }

        public void Dispose()
        {
            if (!this._CTS.IsCancellationRequested)
            {
                this._CTS.Cancel();
            }

            this._CTS.Dispose();
        }
    }
}
