/*
 * A byte budget that refills at a steady rate up to a burst size: TryTake spends from it when
 * enough is there, and refuses without spending otherwise. Time is given by the caller in seconds.
 */
using System;

namespace Runeskald.Pure
{
    public sealed class TokenBucket
    {
        private readonly double _rate;
        private readonly double _burst;
        private double _tokens;
        private double _last;

        public TokenBucket(double ratePerSecond, double burst, double now)
        {
            _rate = ratePerSecond;
            _burst = burst;
            _tokens = burst;
            _last = now;
        }

        public bool TryTake(double amount, double now)
        {
            if (now > _last) { _tokens = Math.Min(_burst, _tokens + (now - _last) * _rate); _last = now; }
            if (amount > _tokens) return false;
            _tokens -= amount;
            return true;
        }
    }
}
