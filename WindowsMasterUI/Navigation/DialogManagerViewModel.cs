/*
 * Keeps the table from dialog name to type and publishes the chosen dialog as SelectedDialogItem,
 * which raises a property change for observers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;

namespace Microsoft.WIC.WindowsMaster.Common.Navigation
{
    public class DialogItem
    {
        public string Name { get; init; }
        public Type DialogType { get; init; }
    }

    /// <summary>
    /// Chooses the dialog to open by name; the page resolves its type through Ioc and shows it.
    /// </summary>
    public class DialogManagerViewModel : ObservableObject
    {
        private readonly IReadOnlyDictionary<string, Type> _dialogs;
        private DialogItem _selectedDialogItem;

        public DialogManagerViewModel(IReadOnlyDictionary<string, Type> dialogs)
        {
            _dialogs = dialogs;
        }

        public DialogItem SelectedDialogItem
        {
            get => _selectedDialogItem;
            private set => SetProperty(ref _selectedDialogItem, value);
        }

        public void OpenDialog(string name)
        {
            // A name not in the table leaves the selection as it was. Lookup uses the dictionary's
            // comparer, which is ordinal and case-sensitive for the table Program builds.
            if (_dialogs.TryGetValue(name, out var type))
            {
                // A new DialogItem each time means that opening the same dialog twice still
                // changes the reference, so SetProperty raises PropertyChanged again.
                SelectedDialogItem = new DialogItem { Name = name, DialogType = type };
            }
        }
    }
}
