using System;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// A check box of a list was ticked or cleared.
    /// </summary>
    public class CheckStateEventArgs : EventArgs
    {
        public CheckStateEventArgs(bool check)
        {
            Check = check;
        }

        public bool Check { get; }
    }
}
