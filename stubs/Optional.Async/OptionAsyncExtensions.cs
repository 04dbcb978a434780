// Stands in for the Optional.Async package (not served): the async extensions of Optional's
// Option<T, TException> that the custom actions call. Exceptions of the functions pass through.
using System;
using System.Threading.Tasks;

namespace Optional.Async.Extensions
{
    public static class OptionAsyncExtensions
    {
        public static Task<TResult> MatchAsync<T, TException, TResult>(
            this Option<T, TException> option,
            Func<T, Task<TResult>> some,
            Func<TException, Task<TResult>> none) =>
            option.Match(some, none);

        public static async Task<TResult> MatchAsync<T, TException, TResult>(
            this Task<Option<T, TException>> optionTask,
            Func<T, Task<TResult>> some,
            Func<TException, Task<TResult>> none) =>
            await (await optionTask.ConfigureAwait(false)).Match(some, none).ConfigureAwait(false);

        public static Task<Option<TResult, TException>> FlatMapAsync<T, TException, TResult>(
            this Option<T, TException> option,
            Func<T, Task<Option<TResult, TException>>> mapping) =>
            option.Match(mapping, exception => Task.FromResult(Option.None<TResult, TException>(exception)));

        public static async Task<Option<TResult, TException>> MapAsync<T, TException, TResult>(
            this Task<Option<T, TException>> optionTask,
            Func<T, Task<TResult>> mapping) =>
            await (await optionTask.ConfigureAwait(false)).Match(
                    async value => Option.Some<TResult, TException>(await mapping(value).ConfigureAwait(false)),
                    exception => Task.FromResult(Option.None<TResult, TException>(exception)))
                .ConfigureAwait(false);
    }
}
