/*
 * Polls the board state once per second on a BackgroundWorker and notifies the ShiftlightEngine
 * observer when the watched condition is met. In track mode polling ends once the state differs
 * from the given one. In look-for mode it ends once the state equals the given one or the timeout
 * runs out. Only a normal finish calls ConnectivityControlEnded; a run cancelled through Stop ends
 * silently. Each start call sets the mode and target fields before launching the worker, which
 * reads them from its own thread.
 */
using System.ComponentModel;
using System.Threading;

namespace ShiftLightEngine
{
    internal class ConnectivityControl
    {
        enum Action
        {
            StateChange,
            LookForState
        }
        public ConnectivityControl(ShiftlightEngine observer) 
        { 
            this.observer = observer;

            IntializeBackgroundWorker();
        }

        public void StartTrackChangeState(BoardState currentState)
        {
            running = true;
            action = Action.StateChange;
            this.currentState = currentState;
            // RunWorkerAsync throws InvalidOperationException if the worker is still busy, so a
            // previous poll must have completed first.
            checkConnectionWorker.RunWorkerAsync();
        }

        public void StartLookForState(BoardState currentState, int timeout)
        {
            running = true;
            action = Action.LookForState;
            this.currentState = currentState;
            this.timeout = timeout;

            checkConnectionWorker.RunWorkerAsync();
        }

        public void Stop()
        {
            running = false;
            checkConnectionWorker.CancelAsync();
        }

        /// <summary>
        /// Any exception from the driver is reported as disconnected, so a driver failure cannot
        /// fail the polling loop.
        /// </summary>
        public BoardState GetState()
        {
            BoardState state = BoardState.BOARD_DISCONNECTED;
            try
            {
                state = MPUSBDriver.Instance.GetBoardState();
            }
            catch
            {
                state = BoardState.BOARD_DISCONNECTED;
            }
            return state;
        }

        private void IntializeBackgroundWorker()
        {
            checkConnectionWorker.DoWork += new DoWorkEventHandler(checkConnectionWorker_DoWork);
            checkConnectionWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(checkConnectionWorker_RunWorkerCompleted);
            checkConnectionWorker.ProgressChanged += new ProgressChangedEventHandler(checkConnectionWorker_ProgressChanged);
            checkConnectionWorker.WorkerReportsProgress = true;
            checkConnectionWorker.WorkerSupportsCancellation = true;
        }

        private void checkConnectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else
            {
                int timeElapsed = 0;
                while (!worker.CancellationPending)
                {
                    BoardState state = GetState();
                    switch (action)
                    {
                        case Action.StateChange:
                            // Returning without setting e.Cancel counts as a normal completion,
                            // which triggers the observer notification.
                            if (state != currentState)
                                return;
                            break;

                        case Action.LookForState:
                            {
                                // The timeout is counted in 1000 ms poll steps, not wall time, and
                                // is checked before sleeping. With a timeout of 3000 the third
                                // poll returns after two sleeps, and a timeout of 0 ends on the
                                // first poll.
                                timeElapsed += 1000;
                                if ((state == currentState) || (timeElapsed >= timeout))
                                    return;
                            }
                            break;
                    }

                    Thread.Sleep(1000);
                }
                // This is reached only after Stop, so marking the run cancelled keeps the observer
                // from being notified.
                e.Cancel = true;
            }
        }

        private void checkConnectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            running = false;

            if (e.Error != null)
            {
            }
            else if (e.Cancelled)
            {
                //Do nothing in this case
            }
            else
            {
                observer.ConnectivityControlEnded();
            }
        }

        private void checkConnectionWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        private Action action;
        private ShiftlightEngine observer;
        BackgroundWorker checkConnectionWorker = new BackgroundWorker();
        private bool running;
        private BoardState currentState;
        private int timeout;
    }
}
