namespace C2Xpert
{
    /// <summary>
    /// A PLP of the selected data slice: its ID, group, type and global index.
    /// </summary>
    public class PlpIdInfo
    {
        public PlpIdInfo(int plpId, int groupId, int type, int plpIdx)
        {
            PlpId = plpId;
            GroupId = groupId;
            Type = type;
            PlpIdx = plpIdx;
        }

        public int PlpId { get; private set; }

        public int GroupId { get; private set; }

        public int Type { get; private set; }

        public int PlpIdx { get; private set; }
    }
}
