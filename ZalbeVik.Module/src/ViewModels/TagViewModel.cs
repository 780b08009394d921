/*
 * Wraps a non-null GenericTag for binding and stores its ID as caption text, fixed at construction
 * because both fields are read-only.
 */
using System;

using IxmeDex.DbAccess;

namespace ZalbeVik.Module.ViewModels
{
    public class TagViewModel
    {
        public readonly GenericTag Tag;
        public readonly string TagCaption;

        public TagViewModel(GenericTag tag)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            TagCaption = tag.ID.ToString();
        }
    }
}
