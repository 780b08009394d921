/*
 * Checks that PropertyBool re-evaluates its condition and raises a change for IsTrue when the
 * result flips, and that after Dispose it neither raises nor updates IsTrue.
 */
using System;
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using ZalbeVik.Reactive;

namespace ZalbeVik.Tests
{
    public class ReactiveTests
    {
        /// <summary>
        /// Polls the condition and runs queued UI-thread jobs between 20 ms sleeps, so
        /// dispatcher-posted notifications can run in the headless test; it returns the final
        /// check, so false means the time ran out.
        /// </summary>
        private static bool WaitFor(Func<bool> done, int ms = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); }
            return done();
        }

        [AvaloniaFact]
        public void PropertyBool_RaisesIsTrueWhenConditionFlips_AndStopsAfterDispose()
        {
            bool condition = false;
            var prop = new PropertyBool(null, _ => condition);
            int raised = 0;
            prop.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(PropertyBool.IsTrue)) raised++; };
            Assert.False(prop.IsTrue);

            condition = true;
            Assert.True(WaitFor(() => raised == 1));
            Assert.True(prop.IsTrue);

            prop.Dispose();
            condition = false;
            Assert.False(WaitFor(() => raised > 1, 1500));
            Assert.True(prop.IsTrue);
        }
    }
}
