namespace BelteVik
{
    public enum MsgTag : int
    {
        M_SYSTEM = 0,
    }

    /// <summary>
    /// A progress or state message of the instrument, raised through EventAggregator.
    /// </summary>
    public class SystemNotifyMsg
    {
        public SystemNotifyMsg(string msg, MsgTag tag)
        {
            Msg = msg;
            Tag = tag;
        }

        public string Msg { get; }
        public MsgTag Tag { get; }

        public override string ToString()
        {
            return Msg;
        }
    }
}
