/*
 * Shows live debug hints for a diagram connection. Subscribe resolves the shape to one
 * association, either directly or through a jump link, shows its buffered trace at once, and then
 * attaches OnTraceData to the device's responses. OnTraceData formats matching trace data under
 * the lock and adds it to a queue. A background thread started in the constructor drains that
 * queue and posts each text to the Avalonia UI thread, where the callback runs under the same
 * lock, so after Unsubscribe clears it no later text reaches it. Close ends the thread by clearing
 * IsActive.
 */
using System;
using Avalonia.Threading;
using System.Threading;
using System.Collections.Concurrent;
using System.Text;

using Drawio;

using IxmeDex.DbAccess;
using IxmeDex.DOM;
using IxmeDex.Translator;

using ZalbeVik.Module.Models;
using ZalbeVik.Module.Culture;

namespace ZalbeVik.Module.Debug
{
    public class DebugerHint : HintDriver
    {
        public bool IsActive { get; private set; }

        private readonly Document document;
        private readonly Communicator commDev;
        private Association currentConn = null;
        private Action<string> updateHint = null;
        protected object locker = new object();
        private readonly Thread thGraphDebug;
        /// <summary>
        /// Hands formatted hint text from the thread raising device responses to the polling
        /// thread.
        /// </summary>
        ConcurrentQueue<string> queueHint = new ConcurrentQueue<string>();

        public DebugerHint(Communicator commDev, Document document)
        {
            this.commDev  = commDev ?? throw new ArgumentNullException(nameof(commDev));
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            IsActive = true;
            thGraphDebug = new Thread(HintDebugProc);
            // The instance is passed as the thread argument, and the thread loops until Close sets
            // IsActive to false.
            thGraphDebug.Start(this);
        }

        public override void Close()
        {
            IsActive = false;
            base.Close();
        }

        /// <summary>
        /// Builds the hint text with lines for the source and destination unit and pin, then the
        /// value, and an inversion line when PrepFlags bit 0 is set. Quality 0 reads as good. Any
        /// other value prints the number, with one item for each of bits 0 to 3. For example,
        /// Quality 0x05 adds the overflow and algorithm items.
        /// </summary>
        protected string FullTraceInfo(Association conn, TraceLinker traceLinker)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format(Strings.FullTraceFormat, conn.Source.UnitType.Label, conn.Source.ID, conn.SrcOut.Label, conn.Destination.UnitType.Label, conn.Destination.ID, conn.DstIn.Label));
            sb.AppendLine(string.Format(Strings.ValueFormat, Strings.TextValue, traceLinker.FullStringValue));
            if ((conn.PrepFlags & 0x01) != 0)
                sb.AppendLine(string.Format(Strings.TextItemFormat, Strings.TextInversion));
            // Append rather than AppendLine leaves no trailing newline, so each quality item below
            // adds its own line break before its text.
            sb.Append(string.Format(Strings.ValueFormat, Strings.TextQuality, (traceLinker.Quality == 0) ? Strings.TextGoodQuality : string.Format(Strings.QualityFormat, Strings.TextBadQuality, traceLinker.Quality)));
            if ((traceLinker.Quality & 0x01) != 0)
            {
                sb.AppendLine();
                sb.Append(string.Format(Strings.TextItemFormat, Strings.TextMaskOverflow));
            }
            if ((traceLinker.Quality & 0x02) != 0)
            {
                sb.AppendLine();
                sb.Append(string.Format(Strings.TextItemFormat, Strings.TextMaskSource));
            }
            if ((traceLinker.Quality & 0x04) != 0)
            {
                sb.AppendLine();
                sb.Append(string.Format(Strings.TextItemFormat, Strings.TextMaskAlgoritm));
            }
            if ((traceLinker.Quality & 0x08) != 0)
            {
                sb.AppendLine();
                sb.Append(string.Format(Strings.TextItemFormat, Strings.TextMaskValueForce));
            }
            return sb.ToString();
        }

        public override void Subscribe(Shape sh, Action<string> updateHint)
        {
            if (sh.Data is Association || sh.Data is JmpAssociation)
            {
                Association connection = null;
                if (sh.Data is JmpAssociation)
                {
                    JmpAssociation jmpSrc = sh.Data as JmpAssociation;
                    // A jump link is resolved by finding main-chain associations whose source and
                    // output pin match the jump's connection point.
                    var list = document.Data.MainChain.Associations.FindAll(a => a.Source.Equals(jmpSrc.ConnectionPoint.Tag) && a.SrcOut.Equals(jmpSrc.ConnectionPoint.TemplProperty));
                    // When there are no matches or several matches, the hint is cleared rather
                    // than guessing.
                    if (list.Count != 1)
                    {
                        updateHint(null);
                        return;
                    }
                    connection = list[0];
                }
                else
                {
                    connection = sh.Data as Association;
                }
                if (connection != null && connection.TraceBuffer != null)
                {
                    // Shows the trace already buffered on the connection before any live update
                    // arrives.
                    updateHint(FullTraceInfo(connection, (connection.TraceBuffer as TraceItem).TraceObject as TraceLinker));
                    lock (locker)
                    {
                        currentConn = connection;
                        this.updateHint = updateHint;
                        commDev.OnResponse += OnTraceData;
                    }
                }
                else
                {
                    updateHint(null);
                    return;
                }
            }
            else
            {
                updateHint(null);
            }
        }

        /// <summary>
        /// Detaches the handler and callback only while a connection is current, so a second call
        /// does nothing.
        /// </summary>
        public override void Unsubscribe()
        {
            lock (locker)
            {
                if (currentConn != null)
                {
                    commDev.OnResponse -= OnTraceData;
                    currentConn = null;
                    updateHint = null;
                }
            }
        }

        private void LockerHintUpdate(string hintText)
        {
            lock (locker)
            {
                updateHint?.Invoke(hintText);
            }
        }

        private void UpdateHintDispatch(string hintText)
        {
            // InvokeAsync queues the update without waiting, so the polling thread keeps draining
            // while the UI thread applies hints in order.
            Dispatcher.UIThread.InvokeAsync(() => {
                LockerHintUpdate(hintText);
            }, DispatcherPriority.Normal);
        }

        static void HintDebugProc(object objDebugerHint)
        {
            DebugerHint debugHint = objDebugerHint as DebugerHint;
            // Polls every millisecond while active. After Close, anything left in the queue is
            // dequeued and discarded rather than shown.
            while (debugHint.IsActive)
            {
                while (debugHint.queueHint.TryDequeue(out string hintText))
                {
                    debugHint.UpdateHintDispatch(hintText);
                }
                Thread.Sleep(1);
            }
            while(debugHint.queueHint.TryDequeue(out string hintText));
        }

        private void OnTraceData(object sender, ResponseEventArgs e)
        {
            lock (locker)
            {
                // Drops responses that are not trace data, or whose ID differs from the subscribed
                // connection's ID.
                if (e.Data is TraceLinker && currentConn != null && (e.Data as TraceLinker).ID.Equals(currentConn.ID))
                {
                    queueHint.Enqueue(FullTraceInfo(currentConn, e.Data as TraceLinker));
                }
            }
        }
    }
}
