namespace CallHistoryReceiver
{
    /// <summary>
    /// Структура AttnTransfReq описывает процесс attended transfer.
    /// Она содержит следующие поля
    /// 
    /// Participant _staying;
    /// Participant _replaced;
    /// RoutingPoint _joined;
    /// CallSegment _cs_to_continue;
    /// CallSegment _cs_joined_from;
    /// </summary>
    class AttnTransfReq
    {
        /// <summary>
        /// Fields are public and start as null; nothing here fills them, so each must be assigned
        /// before it is read.
        /// </summary>
        public Participant _staying;
        public Participant _replaced;
        public RoutingPoint _joined;
        public CallSegment _cs_to_continue;
        public CallSegment _cs_joined_from;
    }
}
