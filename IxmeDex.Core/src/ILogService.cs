/*
 * Reports messages at four severity levels, each tagged with a sender and an optional source
 * object. OnSelectMessage hands an object to subscribers.
 */
using System;

namespace IxmeDex.Core {
    public interface ILogService {
        event EventHandler<object> OnSelectMessage;
        void Info(object sender, string text, object source = null);
        void Success(object sender, string text, object source = null);
        void Warning(object sender, string text, object source = null);
        void Error(object sender, string text, object source = null);
    }
}
