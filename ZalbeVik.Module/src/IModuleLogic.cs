/*
 * Extends IModule with the module members for logging, the main-module link, the communication
 * type, debugging commands and the password lock. Some commands come with a CanExecute query, and
 * each of the three events is subscribed and unsubscribed through a Registry/Deregistry pair.
 */
using System;
using IxmeDex.Core;
using ZalbeVik.Module.Models;

namespace ZalbeVik.Module
{
    /// <summary>
    /// What the shell and the document toolbar ask of a module beyond IModule.
    /// </summary>
    public interface IModuleLogic : IModule
    {
        ILogService LogService { get; }

        Module MainModule { get; set; }

        bool IsMain { get; }

        TypeCommunication TypeCommunication { get; set; }

        bool TypeCommunicationEnabled { get; }

        bool IsDocMacroSelect { get; }

        void EventCommunicatorRegistry(EventHandler<CommunicatorEventArgs> eventHandler);

        void EventCommunicatorDeregistry(EventHandler<CommunicatorEventArgs> eventHandler);

        void EventPanelVisibleRegistry(EventHandler<PanelVisibleEventArgs> eventHandler);

        void EventPanelVisibleDeregistry(EventHandler<PanelVisibleEventArgs> eventHandler);

        void EventLogVisibleRegistry(EventHandler eventHandler);

        void EventLogVisibleDeregistry(EventHandler eventHandler);

        void DeviceControl();

        bool DeviceControlCanExecute();

        void VersionConvert();

        bool VersionConvertCanExecute();

        bool EditAddPageCanExecute();

        void StartRealtimeDebuging();

        /// <summary>
        /// Only the step-by-time start takes a step value; StartStepTagDebuging takes none.
        /// </summary>
        void StartStepTimeDebuging(uint timeStep);

        void StartStepTagDebuging();

        void StopDebuging();

        void OpenDocMacroTemplate();

        /// <summary>
        /// None of the three lock members takes a document or a password, so the module chooses
        /// both itself.
        /// </summary>
        bool IsLockPassword();

        void SetLockPassword();

        void ResetLockPassword();
    }
}
