/*
 * Wraps an optional value and runs a caller's function on it only when a value was supplied,
 * otherwise returning default(K), a given fallback, or the result of a fallback factory.
 */
using System;

namespace Forms.Mvc.Helpers
{
    public class Maybe<T>
    {
        private readonly T _value;
        private readonly bool _hasValue;

        /// <summary>
        /// Marks the value as present even when it is null, so Execute still calls the function
        /// with null.
        /// </summary>
        public Maybe(T value)
        {
            _value = value;
            _hasValue = true;
        }

        public Maybe()
        {
            _hasValue = false;
        }

        public K Execute<K>(Func<T, K> @do)
        {
            if (_hasValue)
                return @do(_value);
            else
                return default(K);
        }

        public K Execute<K>(Func<T, K> @do, K @default)
        {
            if (_hasValue)
                return @do(_value);
            else
                return @default;
        }

        public K Execute<K>(Func<T, K> @do, Func<K> @default)
        {
            if (_hasValue)
                return @do(_value);
            else
                return @default();
        }

        public void Execute(Action<T> @do)
        {
            if (_hasValue)
                @do(_value);
        }
    }
}
