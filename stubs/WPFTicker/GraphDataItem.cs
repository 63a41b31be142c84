// Stand-in for WPFTicker, the ticker graph library (not here): the one sample type that
// src/DemodHandler.cs fills for the long-term LDPC graph. The real library replaces this folder.
using System;

namespace WPFTicker
{
    public class GraphDataItem
    {
        public float DataValue { get; set; }

        public float DataValueMax { get; set; }

        public DateTime TimeSampled { get; set; }
    }
}
