/*
 * Polls boolean expressions on a timer and raises change notifications for them on the Avalonia UI
 * thread. The first Attach creates a single ReactivePropertyManager whose timer scans every
 * attached stub in a shared static list, under a lock on that list. PropertyBool reads its
 * delegate at construction and attaches itself. On each Scan it compares a fresh result with the
 * cached one and raises IsTrue changed when they differ. Dispose detaches it. ViewModel wraps
 * ReactiveUI's change raising and adds a posted two-step raise for setters.
 */
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalbeVik.Reactive
{
    public class ViewModel : ReactiveUI.ReactiveObject
    {
        protected void OnPropertyChanged(string propName)
        {

            this.RaisePropertyChanged(propName);
        }
        /// <summary>
        /// Holds a property name only during the first raise inside PostPropertyChanged's posted
        /// action, and is null otherwise.
        /// </summary>
        private string resettingProperty = null;
        // A binding does not put a value equal to the last one it read over what its control holds, so
        // a setter that may refuse or change the value posts this: the change is raised once with the
        // getter giving another value (IsResetting), then with the stored one.
        protected void PostPropertyChanged(string propName)
        {
            Dispatcher.UIThread.Post(() =>
            {
                resettingProperty = propName;
                this.RaisePropertyChanged(propName);
                resettingProperty = null;
                this.RaisePropertyChanged(propName);
            });
        }
        /// <summary>
        /// A getter can check this to return a different value during that first raise.
        /// </summary>
        protected bool IsResetting(string propName)
        {
            return resettingProperty == propName;
        }
    }
    public class ReactivePropertyManager
    {
        /// <summary>
        /// Timer period in milliseconds, so the expressions are re-read twice a second.
        /// </summary>
        private const int SCAN_PROPERTY_TAKT = 500; //ms

        static private ReactivePropertyManager instance = null;
        static private List<IPropertyStub> lstStub = null;
        private readonly Timer rcActionScan;

        private void TimerProc(object state)
        {
            // The timer callback runs on a thread-pool thread, and the lock stops Attach or Detach
            // from changing the list while it is enumerated.
            if (lstStub != null) { lock (lstStub) { foreach (var stub in lstStub) { stub.Scan();};}}
        }

        private ReactivePropertyManager()
        {
            lstStub = new List<IPropertyStub>();
            // Due time 0 makes the first scan run at once.
            this.rcActionScan = new Timer(TimerProc, this, 0, SCAN_PROPERTY_TAKT);
        }

        public static void Attach(IPropertyStub stub)
        {
            if (instance == null) { instance = new ReactivePropertyManager(); }
            if (lstStub != null)
            {
                lock (lstStub)
                {
                    // A duplicate Attach is ignored, so each stub is scanned once per tick.
                    if (lstStub.Contains(stub) == false) { lstStub.Add(stub); };
                }
            }
        }
        public static void Detach(IPropertyStub stub)
        {
            if (instance == null) { return; }
            if (lstStub != null)
            {
                lock (lstStub)
                {
                    if (lstStub.Contains(stub) == true) { lstStub.Remove(stub); };
                }
            }
        }
    }

    public class PropertyBool : ViewModel, IPropertyStub, IDisposable
    {
        private readonly object arg = null;
        private readonly Func<Object, bool> expr = null;
        private bool lastState = false;

        public PropertyBool(object arg, Func<Object, bool> expr):base()
        {
            this.expr = expr;
            this.arg = arg;
            // The first value is read here, so a later Scan raises only when the expression result
            // has changed.
            this.lastState = expr(arg);
            ReactivePropertyManager.Attach(this);
        }

        public bool IsTrue
        {
            get
            {
                return lastState;
            }
        }

        public void Scan()
        {
            // The expression runs on the timer thread, not the UI thread.
            bool currentState = expr(arg);
            if (currentState != lastState)
            {
                lastState = currentState;
                OnPropertyChangedDispatch(nameof(IsTrue));
            }
        }
        private void OnPropertyChangedDispatch(string PropertyName)
        {
            // Off the UI thread, the method queues itself through the dispatcher, and CheckAccess
            // passes there; exceptions from InvokeAsync are swallowed.
            if (Dispatcher.UIThread.CheckAccess()) { OnPropertyChanged(PropertyName); return; }
            try { Dispatcher.UIThread.InvokeAsync(() => OnPropertyChangedDispatch(PropertyName), Avalonia.Threading.DispatcherPriority.Normal); } catch { }
        }

        public void Dispose()
        {
            ReactivePropertyManager.Detach(this);
        }
    }


    public interface IPropertyStub
    {
        void Scan();
    }
}
