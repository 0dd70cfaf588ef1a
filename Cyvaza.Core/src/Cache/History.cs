/*
 * Keeps a fixed-size ring of samples, with a running total that uses caller-supplied add and neg
 * functions so it works for any T. The constructor fills every slot with initialValue and adds
 * each one into the total. AddSample then moves to the next slot, takes the outgoing sample out of
 * the total and puts the new one in. Example: with three int slots and initialValue 2, the total
 * is 6; AddSample(5) writes slot 1 and makes the total 6 − 2 + 5 = 9.
 */
using System;
using System.Runtime.Caching;

namespace Cyvaza.Core.Cache
{
    internal sealed class History<T>
    {
        public History(int sampleCount, T initialValue, Func<T, T, T> add, Func<T, T> neg)
        {
            if (add == null) throw new ArgumentNullException("add");
            if (neg == null) throw new ArgumentNullException("neg");

            // Zero slots would make the modulo in AddSample divide by zero, so counts below one
            // are refused here.
            if (sampleCount <= 0) throw new ArgumentOutOfRangeException("sampleCount", sampleCount, "Parameter must be greater than zero.");

            SampleCount = sampleCount;
            this._add = add;
            this._neg = neg;

            initHistory(initialValue);
        }

        private void initHistory(T initialValue)
        {
            // add samples for each element
            _samples = new T[SampleCount];
            _sampleTimes = new DateTime[SampleCount];

            for (int i = 0; i < SampleCount; i++)
            {
                _samples[i] = initialValue;
                // The total starts at default(T), and each slot's initial value is added to it.
                _samplesTotal = _add(_samplesTotal, initialValue);
                _sampleTimes[i] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The most recently written slot. Before any AddSample this is slot 0, which holds
        /// initialValue.
        /// </summary>
        public T LastSample
        {
            get { return _samples[_currentIndex]; }
        }

        public int SampleCount { get; private set; }

        public void AddSample(T currentSample)
        {
            // move to the next sample position
            _currentIndex = (_currentIndex + 1) % SampleCount;

            // adjust the running total
            _samplesTotal = _add(_neg(_samples[_currentIndex]), _samplesTotal);
            _samplesTotal = _add(currentSample, _samplesTotal);

            // record the sample
            _samples[_currentIndex] = currentSample;
            _sampleTimes[_currentIndex] = DateTime.UtcNow;
        }

        private readonly Func<T, T, T> _add;
        private readonly Func<T, T> _neg;
        private T[] _samples;
        private DateTime[] _sampleTimes;
        private int _currentIndex;
        private T _samplesTotal;
    }
}
