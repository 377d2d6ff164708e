/*
 * Runs WinUSBLogicInterface in simulation, without hardware. The tests check buffer size and
 * generator output at 1 MHz, that Start fails without a device, and which sample rates the setter
 * keeps or replaces. TransferSize is checked at each kept rate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LogicInterfaceNamespace;
using Xunit;

namespace LogicTests
{
    // The USB layer's readThreadReady is static, so its starts must not overlap any other class's.
    [CollectionDefinition("USB simulation", DisableParallelization = true)]
    public class UsbSimulationCollection { }

    [Collection("USB simulation")]
    public class UsbSimulationTests
    {
        [Fact]
        public void SimulationStreamsTransferSizedBuffersWithTheGeneratorsPatternUntilStop()
        {
            // No Init call is needed before simulating.
            WinUSBLogicInterface usb = new WinUSBLogicInterface();
            usb.SampleRateHz = 1000000;
            List<byte[]> buffers = new List<byte[]>();
            // OnData runs on the capture thread, so the list is locked on every access.
            usb.OnData += data => { lock (buffers) buffers.Add(data); };
            // Keeps each byte's high nibble and forces the low nibble to 5, the only part the
            // checks below look at.
            GenerateSimulatedDataDelegate pattern = (ref byte b) => { b = (byte)((b & 0xF0) | 0x05); };

            usb.StartSimulation(new List<GenerateSimulatedDataDelegate> { pattern });
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (Count(buffers) < 2 && DateTime.Now < deadline)
                Thread.Sleep(10);
            usb.Stop();

            // the stream has ended once no buffer comes for 200 ms (one comes every ~10 ms)
            int seen;
            deadline = DateTime.Now.AddSeconds(3);
            do
            {
                seen = Count(buffers);
                Thread.Sleep(200);
            } while (Count(buffers) != seen && DateTime.Now < deadline);
            Assert.Equal(seen, Count(buffers));

            Assert.True(seen >= 2);
            // At 1 MHz each buffer holds 20480 samples.
            Assert.Equal(20480, usb.TransferSize);
            foreach (byte[] buffer in buffers)
            {
                Assert.Equal(20480, buffer.Length);
                Assert.All(buffer, b => Assert.Equal(0x05, b & 0x0F));
            }
        }

        [Fact]
        public void StartWithoutADeviceThrows()
        {
            // With no device attached, Start throws a plain Exception rather than starting a
            // capture.
            Exception e = Assert.Throws<Exception>(() => new WinUSBLogicInterface().Start());
            Assert.Equal("Logic is not connected", e.Message);
        }

        [Theory]
        [InlineData(48000000, 512000)]
        [InlineData(187500, 4096)]
        public void SimulationStartsAtTheEdgeRatesTheSetterKeeps(int rate, int transferSize)
        {
            WinUSBLogicInterface usb = new WinUSBLogicInterface();
            usb.SampleRateHz = rate;

            usb.StartSimulation(new List<GenerateSimulatedDataDelegate>());
            usb.Stop();
            // Waits for the capture thread to end, so it is gone before the assertions and before
            // the next test in the collection.
            usb.WaitForCaptureThread();

            Assert.Equal(rate, usb.SampleRateHz);
            Assert.Equal(transferSize, usb.TransferSize);
        }

        [Fact]
        public void ARateNeedingMoreThan255PausesFallsBackTo1MHz()
        {
            WinUSBLogicInterface usb = new WinUSBLogicInterface();
            // 100 kHz is not kept; the rate becomes 1 MHz instead.
            usb.SampleRateHz = 100000;

            Assert.Equal(1000000, usb.SampleRateHz);
        }

        /// <summary>
        /// Reads the count under the same lock the OnData handler takes.
        /// </summary>
        static int Count(List<byte[]> buffers)
        {
            lock (buffers)
                return buffers.Count;
        }
    }
}
