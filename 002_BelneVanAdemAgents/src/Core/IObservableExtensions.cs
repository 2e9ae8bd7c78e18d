/*
 * Extends Rx observable sequences with a null filter and with retry operators whose waits between
 * resubscriptions come from a strategy function. RetryWithBackoffStrategy holds all the logic. It
 * wraps each value, and each error that should not be retried, into a RetryItem, so that
 * Observable.Retry only sees the errors that should be retried; the items are unwrapped again
 * afterwards. RetryWithDelay and RetryWithExponentialBackoff only supply a fixed or a squared
 * delay function to it.
 */
namespace BelneVan.Adem.Agents.Core;

using System;
using System.Reactive.Linq;

public static class IObservableExtensions
{
    /// <summary>
    /// Drops null items; the Select changes only the nullability of the element type for the
    /// compiler, not the values.
    /// </summary>
    public static IObservable<T> NotNull<T>(this IObservable<T> source)
    where T: class =>
        source.Where(i => i != null).Select(e => e!);

    /// <summary>
    /// Returns an observable sequence that when there is an error, retries with a delay determined by the <paramref
    /// name="delayStrategy"/> function.
    /// </summary>
    /// <typeparam name="T">The values in the 'underlying' observable sequence.</typeparam>
    /// <param name="source">The 'underlying' sequence</param>
    /// <param name="delayStrategy">
    /// A function mapping the retry attempt to a delay. The attempt is a count starting at 1 for the first error
    /// </param>
    /// <param name="retryOnError">A predicate function to indicate whether a retry should be attempted.</param>
    /// <param name="retryCount">Maximum number of attempts</param>
    /// <param name="scheduler">The scheduler to wait on. Defaults to <see cref="System.Reactive.Concurrency.TaskPoolScheduler"/></param>
    public static IObservable<T> RetryWithBackoffStrategy<T>(
        this IObservable<T> source,
        Func<int, TimeSpan> delayStrategy,
        Func<Exception, bool>? retryOnError = null,
        int retryCount = int.MaxValue,
        System.Reactive.Concurrency.IScheduler? scheduler = null)
    {
        retryOnError ??= FuncEx.True;
        scheduler ??= System.Reactive.Concurrency.TaskPoolScheduler.Default;

        // Every resubscription that Retry makes through Defer shares this counter, so each one
        // sees how many subscriptions came before it. It is captured once per call to this method,
        // not once per subscriber of the returned sequence.
        var attempt = 0;
        // Retry subscribes up to retryCount times in total. The trailing SelectMany turns a
        // Failure item back into an error, so an error that is not to be retried ends the sequence
        // at once.
        return Observable.Retry(
            Observable.Defer(() =>
            {
                // The first subscription starts the source at once. Later ones first wait
                // delayStrategy(attempt) on the scheduler, so the first retry passes 1, the second
                // 2, and so on. An error raised by the timer goes through the same Catch below.
                var input = attempt == 0 ?
                    source :
                    Observable.SelectMany(
                        Observable.Timer(delayStrategy(attempt), scheduler),
                        _ => source);

                ++attempt;
                // Retryable errors are rethrown so that Retry resubscribes. Any other error
                // becomes a Failure item emitted as a value, which Retry passes through without
                // resubscribing. Once retryCount subscriptions have failed, Retry hands the last
                // error to the observer.
                return input
                    .Select(item => RetryItem<T>.Success(item))
                    .Catch<RetryItem<T>, Exception>(error => retryOnError(error)
                        ? Observable.Throw<RetryItem<T>>(error)
                        : Observable.Return(RetryItem<T>.Failure(error))
                );
            }),
            retryCount
        ).SelectMany(item => item.Error is not null ?
            Observable.Throw<T>(item.Error) :
            Observable.Return(item.Value)
    );
    }

    /// <summary>
    /// Returns an observable sequence that when there is an error, retries after a given delay.
    /// </summary>
    /// <typeparam name="T">The value in the 'underlying' observable sequence.</typeparam>
    /// <param name="source">The 'underlying' sequence</param>
    /// <param name="delay">Delay to wait between retry attempts.</param>
    /// <param name="retryOnError">A predicate function to indicate whether a retry should be attempted.</param>
    /// <param name="retryCount">Maximum number of attempts</param>
    /// <param name="scheduler">The scheduler to wait on. Defaults to <see cref="System.Reactive.Concurrency.TaskPoolScheduler"/></param>
    public static IObservable<T> RetryWithDelay<T>(
        this IObservable<T> source,
        TimeSpan delay,
        Func<Exception, bool>? retryOnError = null,
        int retryCount = int.MaxValue,
        System.Reactive.Concurrency.IScheduler? scheduler = null) =>

        source.RetryWithBackoffStrategy(_ => delay, retryOnError, retryCount, scheduler);

    /// <summary>
    /// Returns an observable sequence that when there is an error, retries after a given delay.
    /// </summary>
    /// <typeparam name="T">The value in the 'underlying' observable sequence.</typeparam>
    /// <param name="source">The 'underlying' sequence</param>
    /// <param name="delay">Base delay to wait between retry attempts.</param>
    /// <param name="retryCount">Maximum number of attempts</param>
    /// <param name="retryOnError">A predicate function to indicate whether a retry should be attempted.</param>
    /// <param name="scheduler">The scheduler to wait on. Defaults to <see cref="System.Reactive.Concurrency.TaskPoolScheduler"/></param>
    public static IObservable<T> RetryWithExponentialBackoff<T>(
        this IObservable<T> source,
        TimeSpan delay,
        int retryCount = int.MaxValue,
        Func<Exception, bool>? retryOnError = null,
        System.Reactive.Concurrency.IScheduler? scheduler = null)
    {
        // The wait is the delay times the attempt number squared: with 1 s, 1 s before the first
        // retry, 4 s before the second and 9 s before the third. This method takes retryCount
        // before retryOnError, the reverse of RetryWithDelay.
        TimeSpan ExponentialBackoff(int increasingAttempt) => delay * Math.Pow(increasingAttempt, 2);
        return source.RetryWithBackoffStrategy(ExponentialBackoff, retryOnError, retryCount, scheduler);
    }

    /// <summary>
    /// A temporary class to hold the item alongside its error. When there is no error, <see cref="Error"/> is null.
    /// </summary>
    private sealed class RetryItem<T>
    {
        /// <summary>
        /// Create a successful RetryItem
        /// instance.</summary>
        public static RetryItem<T> Success(T value) => new (value, null);
        /// <summary>
        /// Stores default as the value; the SelectMany after Retry checks Error to decide whether
        /// to rethrow.
        /// </summary>
        public static RetryItem<T> Failure(Exception error) => new (default, error);
        private readonly T? value;
        public readonly Exception? Error;
        /// <summary>
        /// Throws for a Failure, so Value is only read after Error has been checked; a Success may
        /// hold null.
        /// </summary>
        public T Value => Error is null ? this.value! : throw new Exception("There is no value.");
        private RetryItem(T? value, Exception? error)
        {
            this.value = value;
            this.Error = error;
        }
    }
}
