/*
 * Replaces all of the collection's contents from a sequence and raises one Reset notification
 * instead of one event per item.
 */
using System.Collections.ObjectModel;

namespace Messenger.Desktop.ViewModels;

public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Writing to the inner Items list raises no events, so the three notifications below
        // report Count, the indexer and the contents as changed.
        this.Items.Clear();

        foreach (var item in items)
        {
            this.Items.Add(item);
        }

        this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(this.Count)));
        this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
