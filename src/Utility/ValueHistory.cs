/*
 * Saves and loads the intervals of an integer ValueHistory, writing for each interval its last
 * value followed by every entry of its values array. Nothing is length-prefixed, so loading needs
 * a history whose interval count and array lengths match the saved one.
 */
namespace JALVOTRO.Utility
{
    public static class ValueHistory
    {
        public static void GetData(this STVisual.Utility.ValueHistory<int> history, SavingStream stream)
        {
            for (int i = 0; i < history.intervals.Length; i++)
            {
                stream += history.intervals[i].last;
                for (int v = 0; v < history.intervals[i].values.Length; v++)
                {
                    stream += history.intervals[i].values[v];
                }
            }
        }
        public static void SetData(this STVisual.Utility.ValueHistory<int> history, ReadingStream stream)
        {
            for (int i = 0; i < history.intervals.Length; i++)
            {
                // Each assignment reads the next value through ReadingStream's implicit
                // conversions, in the order GetData wrote them.
                history.intervals[i].last = stream;
                for (int v = 0; v < history.intervals[i].values.Length; v++)
                {
                    history.intervals[i].values[v] = stream;
                }
            }
        }
    }
}
