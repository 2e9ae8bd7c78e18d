/*
 * Counts failed attempts and, once the count reaches a threshold, makes each check wait before the
 * next attempt. Callers raise the count with Increment, call CheckDelay before retrying, and clear
 * it with Reset, which is the only way it goes down.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BelneVan.Adem.Agents.Core
{
    [DebuggerDisplay("Counter={Counter}, Threshold={Threshold}")]
    public sealed class RetryCounter
    {
        private readonly Func<int, TimeSpan> delaySelector;

        public static RetryCounter Constant(int threshold, TimeSpan delay)
        {
            return new RetryCounter(threshold, _ => delay);
        }

        public static RetryCounter Constant(TimeSpan delay)
        {
            return Constant(1, delay);
        }

        public int Threshold { get; }

        public int Counter { get; private set; }

        private RetryCounter(int threshold, Func<int, TimeSpan> delaySelector)
        {
            this.Threshold = threshold;
            this.delaySelector = delaySelector;
        }

        public async Task CheckDelay(CancellationToken stoppingToken)
        {
            // With a threshold of 3, counts 0 to 2 return at once, and waiting starts after the
            // third Increment.
            if (this.Counter < this.Threshold)
            {
                return;
            }

            // The token can cut the wait short, which ends the await with a cancellation
            // exception.
            await Task.Delay(this.delaySelector(this.Counter), stoppingToken).ConfigureAwait(false);
        }

        public void Increment() => this.Counter++;

        public void Reset() => this.Counter = 0;
    }
}
