/*
 * Two event-argument types each carry a single name string, fixed at construction and read through
 * a public readonly field.
 */
using System;

namespace ZalbeVik.Module.ViewModels
{
    public class BookNameEventArgs : EventArgs
    {
        public readonly string Name;

        public BookNameEventArgs(string bookName)
        {
            // Stored as given, so a null or empty name reaches handlers unchanged.
            Name = bookName;
        }
    }

    public class StencilNameEventArgs : EventArgs
    {
        public readonly string Name;
        public StencilNameEventArgs(string stencilName)
        {
            Name = stencilName;
        }
    }
}
