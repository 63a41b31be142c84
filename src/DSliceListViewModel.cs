/*
 * Holds the data-slice IDs offered for selection and the table rows. Every change goes through the
 * base class's dispatcher helpers, so callers on other threads can use it.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace C2Xpert
{
    /// <summary>
    /// The data slice IDs to choose from and the rows of the data-slice table.
    /// </summary>
    public class DSliceListViewModel : DispatcherListViewModel
    {
        private ObservableCollection<int> _dsliceSelectionList;
        private ObservableCollection<DSliceInfoViewModel> _dsliceInfoList;

        public DSliceListViewModel(Dispatcher disp)
            : base(disp)
        {
            _dsliceSelectionList = new ObservableCollection<int>();
            _dsliceInfoList = new ObservableCollection<DSliceInfoViewModel>();
        }

        public ObservableCollection<int> DSliceSelectionList
        {
            get { return _dsliceSelectionList; }
        }

        public ObservableCollection<DSliceInfoViewModel> DSliceInfoList
        {
            get { return _dsliceInfoList; }
        }

        public void AddDSLiceSelectionId(int dsliceId)
        {
            // A repeated ID is ignored, so the list holds each ID once.
            AddIdOnce(_dsliceSelectionList, dsliceId);
        }

        public void ClearDSliceSelectionIds()
        {
            Clear(_dsliceSelectionList);
        }

        public void AddDSlice(DSliceInfoViewModel dslice)
        {
            // Keyed by Id: a row whose Id is already present is replaced in place and keeps its
            // position; otherwise the row is appended.
            AddOrReplaceRow(_dsliceInfoList, dslice, d => d.Id);
        }

        public void ClearAll()
        {
            // Clears only the table rows; the selection IDs are cleared separately by
            // ClearDSliceSelectionIds.
            Clear(_dsliceInfoList);
        }
    }
}
