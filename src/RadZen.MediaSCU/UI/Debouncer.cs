using System;
using System.Windows.Threading;

namespace RadZen.MediaSCU.UI
{
    /// <summary>Runs the last action given once no other has come for the interval, on the dispatcher of the creating thread.</summary>
    public class Debouncer
    {
        private readonly DispatcherTimer timer;
        private Action pendingAction;

        public Debouncer(int milliseconds)
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (sender, e) =>
            {
                // The timer stops before the action runs, so each burst of calls runs it only
                // once.
                timer.Stop();
                pendingAction?.Invoke();
            };
        }

        public void Debounce(Action action)
        {
            // Restarting the timer pushes the deadline back. Only the latest action is kept and
            // earlier ones are dropped.
            pendingAction = action;
            timer.Stop();
            timer.Start();
        }
    }
}
