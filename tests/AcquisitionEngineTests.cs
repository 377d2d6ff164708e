/*
 * Drives AcquisitionEngine end to end over the simulated USB stream. Each test builds a Session
 * from a fresh temporary session folder and feeds byte generators to StartSimulation. It then
 * waits on ManualResetEvents set from the engine's OnTrigger, OnProgress and OnSuccess callbacks
 * before checking engine.results. The last test round-trips a CompressedDataSource through
 * BinaryFormatter and reads the copy from several threads at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using AcquisitionEngine;
using Logic;
using LogicInterfaceNamespace;
using Xunit;

namespace LogicTests
{
    /// <summary>
    /// Shares the non-parallel collection with UsbSimulationTests, because both start the simulated
    /// USB layer.
    /// </summary>
    [Collection("USB simulation")]
    public class AcquisitionEngineTests
    {
        /// <summary>
        /// Every session samples at 1 MHz, so sample counts convert to seconds by dividing by 1e6.
        /// </summary>
        static Session MakeSession(int preTrigger, int postTrigger, SimpleTrigger trigger)
        {
            return new Session(SessionTests.MakeSessionFolder(1000000, preTrigger, postTrigger, trigger));
        }

        /// <summary>
        /// Sets all eight bits to High in step 0, so only the byte 0xFF fires it. n % 199 never
        /// goes above 198 (0xC6), so the generator below fires it only at triggerAt.
        /// </summary>
        static SimpleTrigger AllHighTrigger()
        {
            SimpleTrigger trigger = new SimpleTrigger();
            for (int bit = 0; bit < 8; bit++)
                trigger.SetBitState(BitState.High, bit, 0);
            return trigger;
        }

        // The generator counts samples (0 to 198 over and over) and writes 0xFF once, at
        // triggerAt; a simulated buffer holds 20480 samples at 1 MHz, so the 30000 pre-trigger
        // samples span buffers and the full ring has wrapped.
        [Theory]
        [InlineData(50000, 30000)]
        [InlineData(25000, 25000)]
        public void SimulatedCaptureKeepsPreTriggerSamplesAndCollectsPostTriggerOnes(int triggerAt, int preTriggerKept)
        {
            Logic.AcquisitionEngine engine = new Logic.AcquisitionEngine(MakeSession(30000, 5000, AllHighTrigger()));
            double filled = -1, progress = 0;
            ManualResetEvent success = new ManualResetEvent(false);
            engine.OnTrigger += p => filled = p;
            engine.OnProgress += p => progress = p;
            engine.OnSuccess += () => success.Set();
            int n = 0;
            // n is captured, so it keeps counting across simulated buffers and gives each byte its
            // absolute sample number.
            GenerateSimulatedDataDelegate generator = (ref byte b) => { b = n == triggerAt ? (byte)0xFF : (byte)(n % 199); n++; };

            engine.StartSimulation(new List<GenerateSimulatedDataDelegate> { generator });

            Assert.True(success.WaitOne(5000));
            Assert.False(engine.InProgress);
            // OnTrigger reports how much of the pre-trigger request was filled. With triggerAt
            // 50000, all 30000 are there: 1.0. With triggerAt 25000, only 25000 samples precede
            // it: 25000 / 30000.
            Assert.Equal(preTriggerKept / 30000.0, filled);
            Assert.Equal(1.0, progress);
            AcquisitionResults results = engine.results;
            // The trigger byte is the first of the 5000 post-trigger samples. That is why it sits
            // at index preTriggerKept, and why the total is kept plus 5000.
            Assert.Equal(preTriggerKept + 5000, results.TotalSamples);
            Assert.Equal(preTriggerKept / 1e6, results.PreTriggerTimeS, 12);
            Assert.Equal(0xFF, results.data[preTriggerKept]);
            // The expected data restarts the generator's numbering at the first kept sample. For
            // the first case that is samples 20000 through 54999.
            byte[] expected = Enumerable.Range(triggerAt - preTriggerKept, results.TotalSamples).Select(s => s == triggerAt ? (byte)0xFF : (byte)(s % 199)).ToArray();
            Assert.Equal(expected, Enumerable.Range(0, results.TotalSamples).Select(i => results.data[i]).ToArray());
        }

        [Fact]
        public void StopCancelsBeforeTheTriggerAndEndsEarlyAfterIt()
        {
            // The all-zero generator never meets the all-High trigger, so this capture stays
            // waiting.
            Logic.AcquisitionEngine waiting = new Logic.AcquisitionEngine(MakeSession(1000, 5000, AllHighTrigger()));
            ManualResetEvent dataFlowing = new ManualResetEvent(false), cancelledSuccess = new ManualResetEvent(false);
            waiting.OnSuccess += () => cancelledSuccess.Set();
            GenerateSimulatedDataDelegate low = (ref byte b) => { b = 0; dataFlowing.Set(); };
            waiting.StartSimulation(new List<GenerateSimulatedDataDelegate> { low });
            Assert.True(dataFlowing.WaitOne(5000));

            waiting.Stop();

            // A stop before the trigger leaves no results and raises no OnSuccess. The 100 ms wait
            // checks that no late success arrives either.
            Assert.False(waiting.InProgress);
            Assert.False(waiting.IsTriggered);
            Assert.Null(waiting.results);
            Assert.False(cancelledSuccess.WaitOne(100));

            // a cleared trigger fires on the first sample; far more samples are asked for than come
            Logic.AcquisitionEngine triggered = new Logic.AcquisitionEngine(MakeSession(1000, 100000000, new SimpleTrigger()));
            ManualResetEvent trigger = new ManualResetEvent(false), success = new ManualResetEvent(false);
            triggered.OnTrigger += p => trigger.Set();
            triggered.OnSuccess += () => success.Set();
            // An empty generator list still yields data, and the cleared trigger fires on it
            // without any pattern.
            triggered.StartSimulation(new List<GenerateSimulatedDataDelegate>());
            Assert.True(trigger.WaitOne(5000));

            triggered.Stop();

            // A zero timeout means OnSuccess must already have been raised by the time Stop
            // returned.
            Assert.True(success.WaitOne(0));
            Assert.False(triggered.InProgress);
            Assert.True(triggered.IsTriggered);
            Assert.InRange(triggered.results.TotalSamples, 1, 99999999);
            // The trigger fired on the very first sample, so nothing precedes it and the
            // pre-trigger time is 0.
            Assert.Equal(0, triggered.results.PreTriggerTimeS);
        }

        [Fact]
        public void StartRightAfterACancelBeginsACleanCapture()
        {
            Logic.AcquisitionEngine engine = new Logic.AcquisitionEngine(MakeSession(1000, 5000, AllHighTrigger()));
            ManualResetEvent dataFlowing = new ManualResetEvent(false), success = new ManualResetEvent(false);
            engine.OnSuccess += () => success.Set();
            GenerateSimulatedDataDelegate low = (ref byte b) => { b = 0; dataFlowing.Set(); };
            engine.StartSimulation(new List<GenerateSimulatedDataDelegate> { low });
            Assert.True(dataFlowing.WaitOne(5000));
            engine.Stop();

            // a cleared trigger would fire on a late zero of the first capture as well
            engine.session = MakeSession(1000, 5000, new SimpleTrigger());
            // 0x5A differs from the zeros of the cancelled capture, so any leftover byte from it
            // would show up in the data check below.
            engine.StartSimulation(new List<GenerateSimulatedDataDelegate> { (ref byte b) => b = 0x5A });

            Assert.True(success.WaitOne(5000));
            Assert.Equal(5000, engine.results.TotalSamples);
            Assert.All(Enumerable.Range(0, 5000), i => Assert.Equal(0x5A, engine.results.data[i]));
        }

        [Fact]
        public void CompressedDataReadsBackAfterSerializingFromSeveralThreadsAtOnce()
        {
            // A fixed seed makes the sample pattern the same on every run.
            Random rand = new Random(1);
            byte[] samples = new byte[8000];
            // Each sample keeps the previous value with a chance of 7 in 8. samples[0] stays 0.
            for (int i = 1; i < samples.Length; i++)
                samples[i] = rand.Next(8) == 0 ? (byte)rand.Next(256) : samples[i - 1];
            // The empty middle block checks that a zero-length block does not shift the indexes of
            // the 3000 samples after it.
            CompressedDataSource source = new CompressedDataSource(new[] { samples.Take(5000).ToArray(), new byte[0], samples.Skip(5000).ToArray() });

            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, source);
            ms.Position = 0;
            CompressedDataSource copy = (CompressedDataSource)new BinaryFormatter().Deserialize(ms);

            Assert.Equal(samples.Length, copy.Length);
            // Three access orders: forward, backward, and every 7th sample. They run concurrently
            // on the same deserialized copy.
            IEnumerable<int>[] orders = { Enumerable.Range(0, samples.Length), Enumerable.Range(0, samples.Length).Reverse(), Enumerable.Range(0, samples.Length / 7).Select(i => i * 7) };
            int[] mismatches = new int[orders.Length];
            // Each thread writes only its own mismatch slot, so the array needs no lock.
            Thread[] readers = orders.Select((order, r) => new Thread(() => mismatches[r] = order.Count(i => copy[i] != samples[i]))).ToArray();
            foreach (Thread reader in readers)
                reader.Start();
            foreach (Thread reader in readers)
                Assert.True(reader.Join(5000));
            Assert.Equal(new int[orders.Length], mismatches);
        }
    }
}
