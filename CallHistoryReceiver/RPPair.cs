namespace CallHistoryReceiver
{
    /// <summary>
    /// информации о паре RoutingPoint-ов.
    /// это для merge-ей, чтобы определить, какой из них новый
    /// </summary>
    class RPPair
    {
        internal RoutingPoint _src;
        internal RoutingPoint _dst;

        /// <summary>
        /// Takes the segment's own RoutingPoint objects. A later swap only reorders this pair.
        /// </summary>
        public RPPair(CallSegment cs)
        {
            _src = cs._part_src;
            _dst = cs._part_dst;
        }

        /// <summary>
        /// сравнивает два RoutingPoint.
        /// если один из них NAT, а другой Route или Participant, то
        /// сравнивается его Uid с _target_puid другого
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        internal static bool is_same(RoutingPoint p1, RoutingPoint p2)
        {
            // A LineSet point matches a Route or Participant by comparing its Uid with that
            // point's _target_puid. p1 is checked as the LineSet side first, then p2.
            if (p1._info.DNType == global::CallHistory.EndpointType.LineSet && p2 is Route)
            {
                Route rt = p2 as Route;
                return p1.Uid == rt._target_puid;
            }
            else if (p1._info.DNType == global::CallHistory.EndpointType.LineSet && p2 is Participant)
            {
                Participant p = p2 as Participant;
                return p1.Uid == p._target_puid;
            }
            else if (p2._info.DNType == global::CallHistory.EndpointType.LineSet && p1 is Route)
            {
                Route rt = p1 as Route;
                return p2.Uid == rt._target_puid;
            }
            else if (p2._info.DNType == global::CallHistory.EndpointType.LineSet && p1 is Participant)
            {
                Participant p = p1 as Participant;
                return p2.Uid == p._target_puid;
            }
            // если оба Direct с одним и тем же DN,
            // то сравниваются номера звонящих
            else if (p1._info.DNType == global::CallHistory.EndpointType.Line &&
                p2._info.DNType == global::CallHistory.EndpointType.Line &&
                p1._info.DN == p2._info.DN)
            {
                return p1._info.CallerNumber == p2._info.CallerNumber;
            }
            else
            {
                // Only the DN is compared here, so different parties with the same DN count as the
                // same.
                return p1._info.DN == p2._info.DN;
            }
        }

        /// <summary>
        /// Возвращает только что вошедшего участника разговора.
        /// 
        /// Если один из участников совпадает с участником предыдущей пары,
        /// то возвращает другого.
        /// 
        /// Если сравнить невозможно, то не возвращает ничего.
        /// </summary>
        /// <param name="prev"></param>
        /// <returns></returns>
        internal RoutingPoint Newcomer(RPPair prev)
        {
            // Orients the new pair so that a shared point sits on the same side as in prev before
            // matches are counted. The swap changes this pair permanently.
            if (is_same(prev._src, _dst) || is_same(prev._dst, _src))
            {
                swap();
            }

            // 1 means src is unchanged and 2 means dst is unchanged. Example: prev A→B, new B→C is
            // swapped to C→B, so only dst matches, giving 2, and C is returned. Both matching (3)
            // or neither matching (0) returns null.
            int matches_combo = ((is_same(prev._src, _src)) ? 1 : 0) +
                                ((is_same(prev._dst, _dst)) ? 2 : 0);
            switch (matches_combo)
            {
                case 1:  // last_dst -> new_dst
                    return _dst;

                case 2:  // last_src -> new_src
                    return _src;

                default:
                    return null;
            }
        }

        private void swap()
        {
            RoutingPoint t = _src;
            _src = _dst;
            _dst = t;
        }

    }
}
