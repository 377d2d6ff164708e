using System;
using System.Collections.Generic;

namespace Logic
{
    /// <summary>
    /// The samples of one capture, one byte per sample with bit n for channel n, held as runs of
    /// equal bytes. Reads in order cost no search, since each thread's last run is remembered.
    /// </summary>
    [Serializable]
    public class CompressedDataSource
    {
        // runStarts[r] is the first sample of run r; runValues[r] is the byte it holds.
        private int[] runStarts;
        private byte[] runValues;
        private int length;
        // the run each thread read last, and in which source: threads reading in order at
        // different places keep their own
        [ThreadStatic]
        private static CompressedDataSource lastSource;
        [ThreadStatic]
        private static int lastRun;

        public CompressedDataSource(IEnumerable<byte[]> blocks)
        {
            List<int> starts = new List<int>();
            List<byte> values = new List<byte>();
            int last = -1;
            foreach (byte[] block in blocks)
            {
                for (int i = 0; i < block.Length; i++)
                {
                    if (block[i] != last)
                    {
                        last = block[i];
                        starts.Add(length + i);
                        values.Add(block[i]);
                    }
                }
                length += block.Length;
            }
            runStarts = starts.ToArray();
            runValues = values.ToArray();
        }

        public int Length
        {
            get { return length; }
        }

        public byte this[int index]
        {
            get
            {
                if (index < 0 || index >= length)
                    throw new IndexOutOfRangeException();

                int run = lastSource == this ? lastRun : 0;
                if (index < runStarts[run])
                    run = 0;
                if (run + 1 < runStarts.Length && index >= runStarts[run + 1])
                {
                    run++;
                    if (run + 1 < runStarts.Length && index >= runStarts[run + 1])
                    {
                        run = Array.BinarySearch(runStarts, index);
                        if (run < 0)
                            run = ~run - 1;
                    }
                }
                lastSource = this;
                lastRun = run;
                return runValues[run];
            }
        }
    }
}
