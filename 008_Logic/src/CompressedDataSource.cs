using System;
using System.Collections.Generic;

namespace Logic
{
    /// <summary>
    /// The samples of one capture, one byte per sample with bit n for channel n, held as runs of
    /// equal bytes. Reads in order cost no search, since the run last read is remembered.
    /// </summary>
    [Serializable]
    public class CompressedDataSource
    {
        // runStarts[r] is the first sample of run r; runValues[r] is the byte it holds.
        private int[] runStarts;
        private byte[] runValues;
        private int length;
        [NonSerialized]
        private int lastRun;

        public CompressedDataSource(IEnumerable<byte[]> blocks)
        {
            List<int> starts = new List<int>();
            List<byte> values = new List<byte>();
            foreach (byte[] block in blocks)
            {
                foreach (byte sample in block)
                {
                    if (values.Count == 0 || values[values.Count - 1] != sample)
                    {
                        starts.Add(length);
                        values.Add(sample);
                    }
                    length++;
                }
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

                // read once: several threads may read the same source at the same time
                int run = lastRun;
                if (run >= runStarts.Length || index < runStarts[run])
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
                lastRun = run;
                return runValues[run];
            }
        }
    }
}
