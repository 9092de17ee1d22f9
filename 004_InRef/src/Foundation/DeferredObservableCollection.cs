using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace InRef.Foundation;

/// <summary>
/// An ObservableCollection whose change notifications can be held for a batch: while a
/// DeferNotifications scope is open, changes raise nothing, and the outermost scope raises one Reset.
/// </summary>
public class DeferredObservableCollection<T> : ObservableCollection<T>
{
    private int _deferDepth;
    private bool _changedWhileDeferred;

    public IDisposable DeferNotifications()
    {
        _deferDepth++;
        return new DeferScope(this);
    }

    /// <summary>Replaces every item with <paramref name="items"/> and raises a single Reset.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        using (DeferNotifications())
        {
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            _changedWhileDeferred = true;
        }
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_deferDepth > 0) { _changedWhileDeferred = true; return; }
        base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (_deferDepth > 0) { _changedWhileDeferred = true; return; }
        base.OnPropertyChanged(e);
    }

    private void EndDefer()
    {
        if (--_deferDepth > 0 || !_changedWhileDeferred) return;
        _changedWhileDeferred = false;
        base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        base.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    private sealed class DeferScope(DeferredObservableCollection<T> owner) : IDisposable
    {
        private DeferredObservableCollection<T>? _owner = owner;

        public void Dispose()
        {
            _owner?.EndDefer();
            _owner = null;
        }
    }
}
