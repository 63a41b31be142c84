using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace C2Xpert
{
    /// <summary>
    /// Base of the list view models that the statistics thread fills. Each change is made on the
    /// dispatcher's thread and has been made when the call returns.
    /// </summary>
    public abstract class DispatcherListViewModel
    {
        private Dispatcher _dispatcher;

        protected DispatcherListViewModel(Dispatcher disp)
        {
            _dispatcher = disp;
        }

        protected void AddIdOnce(ObservableCollection<int> ids, int id)
        {
            _dispatcher.Invoke(new Action(() =>
            {
                if (!ids.Contains(id))
                {
                    ids.Add(id);
                }
            }));
        }

        /// <summary>
        /// Replaces the row with the same Id, else adds the row.
        /// </summary>
        protected void AddOrReplaceRow<T>(ObservableCollection<T> rows, T row, Func<T, int> getId)
        {
            _dispatcher.Invoke(new Action(() =>
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    if (getId(rows[i]) == getId(row))
                    {
                        rows[i] = row;
                        return;
                    }
                }
                rows.Add(row);
            }));
        }

        protected void Clear<T>(ObservableCollection<T> items)
        {
            _dispatcher.Invoke(new Action(items.Clear));
        }
    }
}
