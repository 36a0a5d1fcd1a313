/*
 * A Xamarin.Forms base page that reports orientation changes from its own size, throttles clicks
 * against a next-allowed time, and runs a repeating timed job. Subclasses set TimerInterval and
 * override DoTimer. The resume methods create the timer on demand. Each elapse re-arms it only
 * while the app is in the foreground, the page is not paused, closing or blocked, and DoTimer
 * returns true.
 */
using Autofac;
using CalvoVia.IoC;
using System;
using System.Timers;
using Xamarin.Forms;
using static CalvoVia.Shared.Helpers.PageOrientation;
using CalvoVia.Shared.Helpers;

namespace CalvoVia.Views
{
    public class JMBasePage : ContentPage
    {
        private double _width;
        private double _height;
        public bool PreventTimerAndScreenTransitionButtonClicks;
        public bool __screenClosing;
        private bool manuallyPausedTimer;

        protected Timer sysTimer;
        protected int TimerInterval;

        protected static IJM5Service jm5IoCService;
        protected PageOrientation pageOrientation = Vertical;
        public event EventHandler<PageOrientationEventArgs> OnOrientationChanged = (e,a) => { return; };

        public JMBasePage()
        {
            Init();
        }
        private void Init()
        {
            // The field is static, so each newly built page overwrites the service shared by every
            // page.
            jm5IoCService = ContainerConfig.Container.Resolve<IJM5Service>();
            DeduceOrientation();
        }
        private void InitTimer()
        {
            if (TimerInterval > 0)
            {
                if (sysTimer != null)
                {
                    sysTimer = null;
                }

                manuallyPausedTimer = false;
                sysTimer = new Timer();
                sysTimer.Interval = TimerInterval;
                // Each tick fires once. SysTimer_Elapsed re-enables the timer, so a false DoTimer
                // or any blocking flag ends the cycle until a resume call.
                sysTimer.AutoReset = false;
                sysTimer.Elapsed += SysTimer_Elapsed;
            }
        }
        protected void DeduceOrientation()
        {
            _width = Width;
            _height = Height;
            // A width of -1 means layout has not happened yet. For example, 400 by 800 gives
            // Vertical.
            pageOrientation = _width == -1 ? Undefined : (_width < _height ? Vertical : Horizontal);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            double tmp_width = _width;
            base.OnSizeAllocated(width, height);

            if (Equals(_width, width) && Equals(_height, height))
                return;

            _width = width;
            _height = height;

            // tmp_width holds the width from before this call. If it was -1, this is the first
            // layout and no event is raised.
            if (Equals(tmp_width, -1d))   // at startup lets not trigger it
                return;

            // Only the width is compared with its earlier value, so a change in height alone
            // raises no event.
            if (!Equals(width, tmp_width))
                OnOrientationChanged(this, new PageOrientationEventArgs(width == -1 ? Undefined : width < height ? Vertical : Horizontal));
        }
        protected bool CanClick(ref DateTime NextClickTimeAllowed_)
        {
            // allow for future times - the device time may be set more than 30 seconds into the future - we dont want the flow to break if this is possible.
            if (DateTime.Now.AddSeconds(30) < NextClickTimeAllowed_)
                NextClickTimeAllowed_ = DateTime.Now;

            if (DateTime.Now < NextClickTimeAllowed_)
                return false;

            return true;
        }
        protected void PauseTimer()
        {
            // The timer keeps running. The next elapse sees the flag and simply does not re-arm.
            manuallyPausedTimer = true;
        }
        protected void ResumeTimer()
        {
            if (TimerInterval > 0)
            {
                if (sysTimer == null)
                {
                    InitTimer();
                }

                manuallyPausedTimer = false;
                sysTimer.Interval = TimerInterval;
                sysTimer.Enabled = true;
            }
        }
        protected void ResumeTimerAndRunASAP()
        {
            if (TimerInterval > 0)
            {
                if (sysTimer == null)
                {
                    InitTimer();
                }

                if (!sysTimer.Enabled)
                {
                    manuallyPausedTimer = false;
                    sysTimer.Interval = TimerInterval;
                    ElapsedEventArgs e = null;
                    // If the timer is idle, the job runs at once on the caller's thread with null
                    // event args. Otherwise it is re-armed and waits a full interval.
                    SysTimer_Elapsed(sysTimer, e);
                }
                else
                {
                    manuallyPausedTimer = false;
                    sysTimer.Interval = TimerInterval;
                    sysTimer.Enabled = true;
                }
            }
        }

        private void SysTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // timer has gone off, so run the job after checking nothing cancels the timer
            if (jm5IoCService.IsInForeground() &&
                !manuallyPausedTimer &&
                !__screenClosing &&
                !PreventTimerAndScreenTransitionButtonClicks &&
                DoTimer())
            {
                sysTimer.Enabled = true;
            }
        }

        protected virtual bool DoTimer()
        {
            // The default only rechecks the foreground state. Overrides return false to end the
            // cycle.
            if (!jm5IoCService.IsInForeground())
            {
                return false;
            }

            return true;
        }
    }
}
