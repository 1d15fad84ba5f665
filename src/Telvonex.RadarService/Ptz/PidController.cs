using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Telvonex.RadarService.Ptz
{
    /// <summary>
    ///     Implements a straight forward PID controller.
    ///
    ///     The control value is calculated like this:
    ///     Control_value = P * Error + I * Total_Error + D * Derivative.
    ///
    ///     The goal of this class is to calculate the needed speed for the camera to reach it's target with fast and smooth
    ///     movements.
    ///     The first key factor is to accelerate the camera faster when the distance to the target data point is high.
    ///     The second key factor is to decelerate when we approach the target point to not overshoot.
    ///     The third key factor is to adjust the integral factor to understand the movement (acceleration) of the object.
    /// </summary>
    internal sealed class PidController
    {
        /// <summary>
        /// Guards all mutable state. Both GetNewControlValue overloads and Reset take it. The
        /// stopwatch overload calls the timestamp overload while holding it, which works because
        /// Monitor locks are reentrant.
        /// </summary>
        private readonly object classLock;
        /// <summary>
        /// The derivative compares against the oldest sample inside this window, not against the
        /// immediately preceding sample.
        /// </summary>
        private readonly TimeSpan historySize = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Caps each integration step at one second, so a long pause between samples cannot dump a
        /// large block of error into the integral. For example, error 2 after a 5 s gap adds 2, not
        /// 10.
        /// </summary>
        private readonly TimeSpan maxIntegrationTime = TimeSpan.FromMilliseconds(1000);
        private readonly Queue<Tuple<DateTime, double>> lastErrors;
        private readonly Stopwatch stopWatch;

        private double integralFactor;
        private double lastControlValue;
        private DateTime firstErrorTimestamp;
        private DateTime lastErrorTimestamp;

        private double accumulatedError;

        public PidController(double proportionalFactor, double integralFactor, double derivativeFactor)
        {
            ProportionalFactor = proportionalFactor;
            IntegralFactor = integralFactor;
            DerivativeFactor = derivativeFactor;

            classLock = new object();

            lastErrors = new Queue<Tuple<DateTime, double>>();

            stopWatch = new Stopwatch();

            Reset();
        }

        public double IntegralFactor
        {
            get => integralFactor;
            set
            {
                // Only a change larger than 0.0001 clears the accumulated error.
                // PtzSpeedCalculator assigns the same value on every call, and that keeps the
                // integral.
                if (!(Math.Abs(value - integralFactor) > 0.0001))
                {
                    return;
                }

                integralFactor = value;
                accumulatedError = 0;
            }
        }

        public double DerivativeFactor { get; set; }

        private double ProportionalFactor { get; }

        public void Reset()
        {
            lock (classLock)
            {
                lastControlValue = 0;
                lastErrors.Clear();
                // A timestamp of tick 0 means "no sample yet"; GetNewControlValue tests
                // firstErrorTimestamp.Ticks for this.
                lastErrorTimestamp = new DateTime(0);
                firstErrorTimestamp = new DateTime(0);
                accumulatedError = 0;
                stopWatch.Reset();
            }
        }

        /// <summary>
        ///     Calculates a new control value based on input and historical time stamped error inputs.
        ///     The method uses the time between estimations as a factor to calculate the error.
        /// </summary>
        /// <param name="error">Input error for use in PID control algorithm.</param>
        /// <returns>Returns a PID controlled output.</returns>
        public double GetNewControlValue(double error)
        {
            lock (classLock)
            {
                // Timestamps here are elapsed stopwatch ticks since the first call after Reset,
                // not wall-clock times. Mixing this overload with the explicit-timestamp one
                // between Resets would compare unrelated time bases.
                if (stopWatch.IsRunning)
                {
                    return GetNewControlValue(error, new DateTime(stopWatch.Elapsed.Ticks));
                }

                stopWatch.Start();
                return GetNewControlValue(error, new DateTime(0));
            }
        }

        /// <summary>
        ///     Calculates a new control value based on input, timestamp and historical time stamped error inputs.
        /// </summary>
        /// <param name="error">Input error for use in PID control algorithm.</param>
        /// <param name="timestamp">Measurement timestamp for this error sample.</param>
        /// <returns>Returns a PID controlled output.</returns>
        public double GetNewControlValue(double error, DateTime timestamp)
        {
            double newControlValue = 0;

            lock (classLock)
            {
                // The first sample only records its time and returns 0, because there is no
                // interval yet to integrate over or differentiate across.
                if (firstErrorTimestamp.Ticks != 0)
                {
                    var timeSinceLastError = timestamp - lastErrorTimestamp;

                    // A repeated timestamp returns the previous output and does not enqueue the
                    // sample.
                    if (timeSinceLastError.Ticks == 0)
                    {
                        // <- Should never happen, to avoid division by zero.
                        return lastControlValue;
                    }

                    double rateOfChange = 0;
                    // Samples older than historySize are dropped, so the rate of change spans up
                    // to one second. Example: error 10 at 0.2 s and error 4 now at 1.0 s gives (4
                    // - 10) / 0.8 = -7.5 per second.
                    while (lastErrors.Count > 0 && timestamp - lastErrors.Peek().Item1 > historySize)
                    {
                        lastErrors.Dequeue();
                    }

                    if (lastErrors.Count > 0)
                    {
                        var timeSinceLastErrorForDeriv = timestamp - lastErrors.Peek().Item1;
                        rateOfChange = (error - lastErrors.Peek().Item2) / timeSinceLastErrorForDeriv.TotalSeconds;
                    }

                    // With a zero gain nothing is accumulated. The setter has already cleared the
                    // sum, so the integral restarts from 0 when the gain returns.
                    if (integralFactor > 0)
                    {
                        accumulatedError += error * Math.Min(maxIntegrationTime.TotalSeconds, timeSinceLastError.TotalSeconds);
                    }

                    var newProportional = ProportionalFactor * error;
                    var newIntegral = IntegralFactor * accumulatedError;
                    var newDerivative = DerivativeFactor * rateOfChange;

                    newControlValue = newProportional + newIntegral + newDerivative;
                }
                else
                {
                    firstErrorTimestamp = timestamp;
                }

                lastErrors.Enqueue(new Tuple<DateTime, double>(timestamp, error));
                lastErrorTimestamp = timestamp;

                lastControlValue = newControlValue;

                return newControlValue;
            }
        }
    }
}
