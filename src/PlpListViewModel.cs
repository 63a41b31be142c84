/*
 * Holds the PLP IDs offered for selection and the PLP table rows. Changes go through the base
 * class's dispatcher helpers, so any thread can add or clear them.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace C2Xpert
{
    /// <summary>
    /// The PLP IDs to choose from and the rows of the PLP table.
    /// </summary>
    public class PlpListViewModel : DispatcherListViewModel
    {
        private ObservableCollection<int> _plpSelectionList;
        private ObservableCollection<PlpInfoViewModel> _plpInfoList;

        public PlpListViewModel(Dispatcher disp)
            : base(disp)
        {
            _plpSelectionList = new ObservableCollection<int>();
            _plpInfoList = new ObservableCollection<PlpInfoViewModel>();
        }

        public ObservableCollection<int> PlpSelectionList
        {
            get { return _plpSelectionList; }
        }

        public ObservableCollection<PlpInfoViewModel> PlpInfoList
        {
            get { return _plpInfoList; }
        }

        public int Count
        {
            // Counts the table rows, not the selection IDs.
            get { return _plpInfoList.Count; }
        }

        public void AddPlpSelectionId(int plpId)
        {
            // Re-adding an ID that is already present leaves a single entry.
            AddIdOnce(_plpSelectionList, plpId);
        }

        public void ClearPlpSelectionIds()
        {
            Clear(_plpSelectionList);
        }

        public void AddPlp(PlpInfoViewModel plp)
        {
            // Keyed by Id: a matching row is replaced in place, otherwise the row is appended; for
            // example, adding Id 2 twice leaves one row holding the later object.
            AddOrReplaceRow(_plpInfoList, plp, p => p.Id);
        }

        public void ClearAll()
        {
            // Clears only the table rows; the selection IDs stay until ClearPlpSelectionIds is
            // called.
            Clear(_plpInfoList);
        }
    }
}
