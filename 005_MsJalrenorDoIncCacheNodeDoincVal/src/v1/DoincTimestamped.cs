/*
 * Pairs a value with the Pacific time it was wrapped. The time comes from DoincDateTime.PstNow at
 * construction or in Create, so each creation does a time-zone lookup instead of reading the
 * refresher's cache.
 */
using System;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1
{
    public class DoincTimestamped<T>
    {

        public DoincTimestamped()
        {
            TimestampPST = DoincDateTime.PstNow;
        }
        public DoincTimestamped(T value)
        {
            TimestampPST = DoincDateTime.PstNow;
            Value = value;
        }

        public DateTime TimestampPST { get; set; }

        public T Value { get; set; }

        public static DoincTimestamped<T> Create( T value )
        {
            var toRet = new DoincTimestamped<T>();
            toRet.Value = value;
            toRet.TimestampPST = DoincDateTime.PstNow;

            return toRet;
        }
    }
}
