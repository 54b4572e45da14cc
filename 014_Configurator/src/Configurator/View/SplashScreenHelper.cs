/*
 * Gives static access to one splash window whose text and progress bar can be set from any thread:
 * each setter runs its change synchronously on the window's dispatcher through InvokeInSta.
 * Getters, Show and IsVisible bypass the dispatcher. SplashScreen must be assigned before use.
 * Hide sets it back to null, after which the setters and Invoke overloads throw
 * NullReferenceException.
 */
using System;
using System.Windows;

namespace Telmevio.Mitano.Configuration.View
{
    /// <summary>
    /// Обертка для SplashScreen (закрывает все вызовы диспетчером окна).
    /// </summary>
    class SplashScreenHelper
    {
        public static SplashScreenWindow SplashScreen { get; set; }

        private static void InvokeInSta(Action act)
        {
            Invoke(act);
        }

        public static void Invoke(Action invoke)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the action.
            SplashScreen.Dispatcher.Invoke(invoke);
        }

        public static object Invoke(Func<object> invoke)
        {
            return SplashScreen.Dispatcher.Invoke(invoke);
        }

        public static string DisplayText
        {
            // Read directly, so this getter, like the other getters, has to be called on the
            // window's own thread.
            get { return SplashScreen.tbInfo.Text; }
            set
            {
                InvokeInSta(
                    () =>
                    {
                        SplashScreen.tbInfo.Text = value;
                    });
            }
        }
        public static bool ProgressIsIndeterminate
        {
            get { return SplashScreen.progress.IsIndeterminate; }
            set
            {
                InvokeInSta(
                    () =>
                    {
                        SplashScreen.progress.IsIndeterminate = value;
                    });
            }
        }
        public static double ProgressMaximum
        {
            get { return SplashScreen.progress.Maximum; }
            set
            {
                InvokeInSta(
                    () =>
                    {
                        SplashScreen.progress.Maximum = value;
                    });
            }
        }
        public static double ProgressMinimum
        {
            get { return SplashScreen.progress.Minimum; }
            set
            {
                InvokeInSta(
                    () =>
                    {
                        SplashScreen.progress.Minimum = value;
                    });
            }
        }
        public static double ProgressValue
        {
            get { return SplashScreen.progress.Value; }
            set
            {
                InvokeInSta(
                    () =>
                    {
                        SplashScreen.progress.Value = value;
                    });
            }
        }

        public static void Show()
        {
            // Does nothing when no window is assigned; unlike the setters, it is not marshalled to
            // the dispatcher.
            SplashScreen?.Show();
        }

        public static void Hide()
        {
            if (SplashScreen == null) return;
            InvokeInSta(
                                () =>
                                {
                                    SplashScreen.Close();
                                    // Cleared on the UI thread after closing, so a later Hide
                                    // returns early and a later Show does nothing.
                                    SplashScreen = null;
                                });
        }

        /// <summary>
        /// A plain flag that no member here sets or reads; it does not track the window's state.
        /// </summary>
        public static bool IsVisible { get; set; }
    }
}
