/*
 * Event argument types that carry a selection: a tag, a property of a tag with its template
 * property, or an association. Each constructor stores its values as given, with no null checks,
 * in read-only properties.
 */
using IxmeDex.DbAccess;
using IxmeDex.Translator;
using System;

namespace ZalbeVik.Module.Models
{
    public class SelectedUnitEventArgs : EventArgs
    {
        public SelectedUnitEventArgs(GenericTag selectedTag)
        {
            SelectedTag = selectedTag;
        }

        public GenericTag SelectedTag { get; }
    }

    public class SelectedPropertyEventArgs : EventArgs
    {
        public SelectedPropertyEventArgs(GenericTag tag, CustomTemplProperty templProperty, object selectedProperty)
        {
            Tag = tag;
            TemplProperty = templProperty;
            // The selected property is kept untyped as object, so handlers must cast it
            // themselves.
            SelectedProperty = selectedProperty;
        }

        public GenericTag Tag { get; }
        public CustomTemplProperty TemplProperty { get; }

        public object SelectedProperty { get; }
    }

    public class SelectedAssociationEventArgs : EventArgs
    {
        public SelectedAssociationEventArgs(Association selectedAssociation)
        {
            SelectedAssociation = selectedAssociation;
        }

        public Association SelectedAssociation { get; }
    }
}
