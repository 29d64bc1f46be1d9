/*
 * Counts long values into fixed-width buckets held in a long array and renders the non-empty
 * buckets as text. The constructor sizes the array from the maximum and the bucket width.
 * AddDataPoint and RemoveDataPoint map a value to its bucket by integer division, clamp
 * out-of-range values into the first or last bucket, and change the count with Interlocked so that
 * concurrent callers don't lose updates. Add merges another histogram bucket by bucket, and
 * HistogramResults turns the counts into labelled lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    [Serializable]
    public class ArrayHistogram
    {
        /// <summary>
        /// Bucket counts. This is null only when the parameterless constructor was used; then
        /// AddDataPoint and RemoveDataPoint do nothing and HistogramResults is empty.
        /// </summary>
        private long[] HistogramData { get; set; }

        private int MaxValue { get; set; }

        /// <summary>
        /// Width of each bucket. With a width of 1 each bucket is a single value, and
        /// HistogramResults prints the index (through Renderer when set) instead of a range.
        /// </summary>
        private int DivisionalValue { get; set; }

        /// <summary>
        /// Optional, for extra pretty printing
        /// </summary>
        private Func<object, object> Renderer { get; set; }

        public long[] GetData()
        {
            return HistogramData;
        }

        /// <summary>
        /// Array of strings of the form: "Latency_ms: NumberOfRequests" or "Latency_ms1 - Latency_ms2 : NumberOfRequests"
        /// </summary>
        public string[] HistogramResults
        {
            get
            {
                int len = 0;
                if ( HistogramData != null )
                    len = HistogramData.Length;

                IList<string> retList = new List<string>();

                for ( int i = 0; i < len; i++ )
                {
                    // Empty buckets are left out, so there is one line per nonzero bucket, and an
                    // empty array comes back for an empty histogram.
                    if ( HistogramData[i] != 0 )
                    {
                        // Convert data point into a nice, pretty, string representation
                        if ( 1 == DivisionalValue )
                        {
                            object outVal = i;
                            if ( Renderer != null )
                                outVal = Renderer( i );

                            retList.Add( string.Format( "[{0}]  :  {1}", outVal, HistogramData[i] ) ); // ex. "1":50
                        }
                        else
                        {
                            int low = i * DivisionalValue;              // ex. i:11 * 7 = 77
                            int high = (i + 1) * DivisionalValue;       // ex. (11 + 1) * 7 = 84
                            // The printed upper bound is the next bucket's start. With width 100,
                            // bucket 2 prints [200 - 300] and holds 200 to 299. The last bucket
                            // also holds every larger value that was clamped into it.
                            retList.Add( string.Format( "[{0} - {1}]  :  {2}", low, high, HistogramData[i] ) ); // ex. "77 - 84":50
                        }
                    }
                }

                return retList.ToArray();
            }
        }
        public ArrayHistogram()
        {
        }

        /// <summary>
        /// Renderer changes output only when the width is 1, and it receives the bucket index boxed
        /// as an object.
        /// </summary>
        public ArrayHistogram( int maxValue, int divisionalValue, Func<object, object> renderer ) : this( maxValue, divisionalValue)
        {
            Renderer = renderer;
        }

        public ArrayHistogram( int maxValue, int divisionalValue )
        {
            MaxValue = maxValue;
            DivisionalValue = divisionalValue;
            // There is one bucket per width step up to maxValue, plus one, so maxValue itself gets
            // a bucket. Max 10000 and width 100 give 101 buckets, indexes 0 to 100. A width of
            // zero throws DivideByZeroException here.
            HistogramData = new long[maxValue / divisionalValue + 1];
        }

        /// <summary>
        /// Add a new value to the histogram.
        /// </summary>
        /// <param name="value"></param>
         [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void AddDataPoint( long value )
        {
            if ( HistogramData != null )
            {
                long index = 0;

                // e.g. 1800 / 7 = 257. add data point. (if count[257] != 0)
                index = ( value ) / DivisionalValue;

                // Sanity bounds check.
                index = Math.Max( 0, index );
                // Negative values land in bucket 0, and values past the end land in the last
                // bucket. With 101 buckets of 100, the value 25000 gives index 250, which is
                // clamped to 100.
                index = Math.Min( HistogramData.Length - 1, index );
 
                // Interlocked keeps each bucket update atomic, so concurrent adds from several
                // threads are all counted.
                System.Threading.Interlocked.Increment(ref HistogramData[index]);
            }
        }

        /// <summary>
        /// Remove a value from the histogram.
        /// </summary>
        /// <param name="value"></param>
         [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void RemoveDataPoint( long value )
        {
            if ( HistogramData != null )
            {
                long index = 0;

                // e.g. 1800 / 7 = 257. remove data point.
                index = ( value ) / DivisionalValue;

                // Sanity bounds check.
                index = Math.Max( 0, index );
                index = Math.Min( HistogramData.Length - 1, index );
 
                // This uses the same bucket mapping as AddDataPoint, so removing a value undoes an
                // earlier add of it. Removing a value that was never added can leave a bucket
                // negative.
                System.Threading.Interlocked.Decrement(ref HistogramData[index]);
            }
        }

        /// <summary>
        /// Adds a new histogram to this one.
        /// </summary>
        /// <param name="histogram"></param>
         [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Add( ArrayHistogram histogram )
        {
            long[] histogramArray = histogram.GetData();

            // Walks the other histogram's length and indexes this one at the same positions. Both
            // must share a bucket layout, and the other must not have more buckets than this one.
            for ( int i = 0; i < histogramArray.Length; i++ )
            {
                System.Threading.Interlocked.Add(ref HistogramData[i], histogramArray[i] );
            }
        }
    }
}
