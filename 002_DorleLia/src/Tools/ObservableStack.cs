using System.Collections.ObjectModel;

namespace DorleLia.Tools
{
    /// <summary>
    /// An observable collection that puts the newest item first.
    /// </summary>
    public class ObservableStack<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(0, item);
        }
    }
}
