/*
 * Gives modules the host's dialog service, region-based view placement, module loading and
 * activation, title updates and settings saving.
 */
namespace IxmeDex.Core {
    public interface IShell {
        IDialogService DialogService { get; }
        object AddView(IView view, RegionSide side);
        void LoadModule(IModule module);
        void ActiveModule(IModule module);
        void UpdateTitleModule(IModule module);
        void SaveSettings();
        bool IsLoadedModule(IModule module);
    }
}
