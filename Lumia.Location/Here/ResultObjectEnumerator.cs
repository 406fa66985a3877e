/*
 * Enumerates any read-only list by index, reading each item through the list's indexer, so address
 * lists build a fresh object on every Current read. Two sealed subclasses hide Current with a
 * typed version for the location and address lists. Neither subclass has anything to dispose.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lumia.Location.Here
{
    public class ResultObjectEnumerator<T> : IEnumerator
    {
        private readonly IReadOnlyList<T> _enumerated;
        private int _current;

        public ResultObjectEnumerator(IReadOnlyList<T> enumerated)
        {
            _enumerated = enumerated;
            Reset();
        }

        public object Current
        {
            // Before the first MoveNext, or after MoveNext returns false, this gives null instead
            // of throwing.
            get { return _current > -1 && _current < _enumerated.Count ? _enumerated[_current] : null; }
        }

        public bool MoveNext()
        {
            // Pre-increments from -1: with two items, successive calls return true, true, then
            // false.
            return ++_current < _enumerated.Count;
        }

        public void Reset()
        {
            _current = -1;
        }
    }

    public sealed class ResultLocationEnumerator : ResultObjectEnumerator<ILocation>, IEnumerator<ILocation>
    {
        public ResultLocationEnumerator(AbstractLocationList enumerated) : base(enumerated)
        {
        }

        public new ILocation Current
        {
            get
            {
                return base.Current as ILocation;
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class ResultAddressEnumerator : ResultObjectEnumerator<IAddress>, IEnumerator<IAddress>
    {
        public ResultAddressEnumerator(AbstractAddressList enumerated)
            : base(enumerated)
        {
        }

        public new IAddress Current
        {
            get
            {
                return base.Current as IAddress;
            }
        }

        public void Dispose()
        {
        }
    }
}
