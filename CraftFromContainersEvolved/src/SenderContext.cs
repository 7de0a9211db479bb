namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Remote-call sender stack. Nested pushes keep the outermost sender,
    /// which is cleared when the last push is popped.
    /// </summary>
    internal static class SenderContext
    {
        private static long _current;
        private static int _depth;

        internal static bool HasContext { get { return _depth > 0; } }
        internal static long Current { get { return _current; } }

        /// <summary>
        /// Only the outermost push sets the sender. Inner pushes just increase the depth.
        /// </summary>
        internal static void Push(long senderUid)
        {
            if (_depth == 0)
                _current = senderUid;
            _depth++;
        }

        internal static void Pop()
        {
            // An unbalanced Pop resets the state instead of letting the depth go negative.
            if (_depth <= 0)
            {
                _depth = 0;
                _current = 0L;
                return;
            }

            _depth--;
            if (_depth == 0)
                _current = 0L;
        }
    }
}
