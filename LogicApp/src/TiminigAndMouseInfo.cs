/*
 * Keeps rolling averages of frame rate and horizontal mouse speed over the last four frames. Each
 * OnFrame call measures the seconds since the previous call and the mouse's movement, then pushes
 * one sample into each queue and drops the oldest. Fps and MouseSpeed average those queues. The
 * queues start filled with 1-second delays and zero speeds, so early readings are damped.
 */
using System;
using System.Collections.Generic;

namespace Logic
{
    class TiminigAndMouseInfo
    {
        Queue<double> frameDelays;
        Queue<double> mouseSpeeds;

        /// <summary>
        /// Both queues keep exactly this many items, because the averaging loops index up to it.
        /// </summary>
        int queueSize = 4;

        bool firstRunComplete;
        DateTime lastFrameTime;
        double lastMousePosition;
        
        public TiminigAndMouseInfo()
        {
            frameDelays = new Queue<double>();
            mouseSpeeds = new Queue<double>();

            for (int i = 0; i < queueSize; i++)
            {
                frameDelays.Enqueue(1.0);
                mouseSpeeds.Enqueue(0);
            }
        }

        public void ResetMouseSpeed()
        {
            for (int i = 0; i < queueSize; i++)
            {
                mouseSpeeds.Enqueue(0);
                mouseSpeeds.Dequeue();
            }
        }

        public void OnFrame(double mouseX)
        {
            // The first call only records a baseline, since there is no previous frame to measure
            // against.
            if (!firstRunComplete)
            {
                lastMousePosition = mouseX;
                lastFrameTime = DateTime.Now;

                firstRunComplete = true;
                return;
            }

            DateTime now = DateTime.Now;
            // Converts to seconds, so speed is in mouse units per second; for example, a 20-unit
            // move over 0.016 s gives 1250.
            double delay = (now - lastFrameTime).TotalMilliseconds * 0.001;

            // Goes to infinity if we don't have this
            if (delay == 0)
                return;
            
            double mouseDistance = mouseX - lastMousePosition;

            frameDelays.Enqueue(delay);
            mouseSpeeds.Enqueue(mouseDistance / delay);

            frameDelays.Dequeue();
            mouseSpeeds.Dequeue();

            lastFrameTime = now;
            lastMousePosition = mouseX;
        }

        public double Fps
        {
            get
            {
                double[] delays = frameDelays.ToArray();

                double total = 0;
                for (int i = 0; i < queueSize; i++)
                    total += delays[i];

                return 1.0 / (total / queueSize);
            }
        }

        public double MouseSpeed
        {
            get
            {
                double[] speeds = mouseSpeeds.ToArray();

                double total = 0;
                for (int i = 0; i < queueSize; i++)
                    total += speeds[i];

                return total / queueSize;
            }
        }
    }
}
