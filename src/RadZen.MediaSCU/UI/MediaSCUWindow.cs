/*
 * Base window that gives derived windows a shared logger and helpers for validating integer input
 * and showing message boxes.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using SysEnv = System.Environment;

namespace RadZen.MediaSCU.UI
{
    public class MediaSCUWindow : Window 
    {
        protected readonly ILogger<MediaSCUWindow> logger = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<ILogger<MediaSCUWindow>>();

        protected void ValidateInteger(string name, string value, int minValue, int maxValue)
        {
            if (int.TryParse(value, out int intValue))
            {
                // Both bounds are inclusive. With 1 and 65535, "65535" passes while "70000" and
                // "0" throw; text that is not an integer, including empty or null, throws the
                // other message.
                if (intValue < minValue || intValue > maxValue)
                {
                    throw new ArgumentException($"{name} must be a value between {minValue} and {maxValue}.");
                }

            }
            else
            {
                throw new ArgumentException($"{name} must be a valid integer value.");
            }
        }

        protected void ShowMessage(string msg)
        {
            // BeginInvoke queues the box on this window's dispatcher and returns at once, so it
            // can be called from any thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(msg);
            }));
        }

    }
}
