using System.Threading;

namespace C2Xpert
{
    /// <summary>
    /// The signals of one worker thread: index 0 of EventArray is a new item to handle, index 1
    /// the request to exit.
    /// </summary>
    public class SyncEvents
    {
        private AutoResetEvent _newItemEvent;
        private ManualResetEvent _exitThreadEvent;
        private WaitHandle[] _eventArray;

        public SyncEvents()
        {
            _newItemEvent = new AutoResetEvent(false);
            _exitThreadEvent = new ManualResetEvent(false);
            _eventArray = new WaitHandle[] { _newItemEvent, _exitThreadEvent };
        }

        public AutoResetEvent NewItemEvent
        {
            get { return _newItemEvent; }
        }

        public ManualResetEvent ExitThreadEvent
        {
            get { return _exitThreadEvent; }
        }

        public WaitHandle[] EventArray
        {
            get { return _eventArray; }
        }
    }
}
