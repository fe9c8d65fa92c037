using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace EvveVik.App.Collections;

/// <summary>可整批替换内容的 ObservableCollection：替换时只发一次 Reset 通知，列表不会逐行刷新。</summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceRange(IEnumerable<T> items)
    {
        var list = items.ToList();
        CheckReentrancy();
        Items.Clear();
        foreach (var item in list) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
