/*
 * Wraps a traced linker or tag response as an AckResponse, plus an Active flag that both
 * constructors set to true.
 */
using IxmeDex.Translator;

namespace ZalbeVik.Module.Debug
{
    public class TraceItem
    {
        public AckResponse TraceObject { get; }

        public bool Active { get; set; }

        public TraceItem(TraceLinker traceObject)
        {
            TraceObject = traceObject;

            Active = true;
        }

        public TraceItem(TraceTagResponse traceObject)
        {
            TraceObject = traceObject;

            Active = true;
        }
    }
}
