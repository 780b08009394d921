/*
 * Wraps an IModule for the main window, passing its title, project info and content through, and
 * reports its closing to the MainWindowViewModel. That report comes either from the module's own
 * OnInternalClosed event or from CloseCommand, which sends it only when FileClose returns true.
 */
using System;
using IxmeDex.Core;
using ZalbeVik.Reactive;
using ReactiveUI;

namespace ZalbeVik.ViewModels
{
    public class ModuleViewModel : ViewModel
    {
        private readonly MainWindowViewModel mainViewModel;
        private readonly IModule module;
        private ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> closeCommand;

        public IModule Module => module;

        public string Title => module.Title;
        public string ProjectInfo => module.ProjectInfo;
        public object ModuleContent => module.Content;

        public ModuleViewModel(IModule module, MainWindowViewModel mainViewModel)
        {
            this.module = module ?? throw new ArgumentNullException(nameof(module));
            this.mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            module.OnInternalClosed += Module_OnInternalClosed;
        }

        private void Module_OnInternalClosed(object sender, EventArgs e) => mainViewModel.ModuleClosed(this);

        /// <summary>
        /// Built on first access and then reused for every later read.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloseCommand => closeCommand ??=
            ReactiveCommand.Create(() =>
            {
                if (module.FileClose())
                    mainViewModel.ModuleClosed(this);
            });

        /// <summary>
        /// Title reads straight from the module and has no setter, so callers must invoke this
        /// after the module's title changes for bindings to refresh.
        /// </summary>
        public void UpdateTitle() => OnPropertyChanged("Title");

        public PanelViewModel CurrentLeftPanel { get; set; }
    }
}
