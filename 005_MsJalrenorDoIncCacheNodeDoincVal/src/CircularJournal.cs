/*
 * Ring of text entries that stamps each new message with the current Pacific time. Reads drop
 * empty slots and return entries newest first through Data or ToArrayDecending, or oldest first
 * through ToArrayAscending.
 */
using System;
using System.Linq;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    [Serializable]
    public class CircularJournal : CircularBuffer<string>
    {
      

        int length;
        public CircularJournal( int length ):base(length)
        {
            this.length = length;
        }

        public string[] Data
        {
            get
            {
                return ToArrayDecending();
            }
            set
            {
                if ( value != null )
                {
                    // Walking from the end re-adds a newest-first array, as the getter returns it,
                    // oldest first, so order survives a round trip. Blank entries are skipped, and
                    // new entries go on top of what is already held. Past capacity, only the
                    // newest remain.
                    for ( int i = value.Length - 1; i >= 0; --i )
                    {
                        if ( !string.IsNullOrWhiteSpace( value[i] ) )
                        {
                            base.Add( value[i] );
                        }

                    }
                }
            }
        }

       public override void Add( string message )
        {
            // Every entry is prefixed with the Pacific time it was added; entries restored through
            // Data keep the prefix they have.
            base.Add( string.Format( "{0} : {1}", DoincDateTime.PstNow, message ) );
        }



       public string[] ToArrayDecending()
        {
            return this.GetArray().Where( x=>x != null ).Reverse<string>().ToArray();
        }

       public string[] ToArrayAscending()
       {
           return this.GetArray().Where( x => x != null ).ToArray();
       }


       public CircularJournal Clone()
       {
           CircularJournal cl = new CircularJournal( length );
           lock (this)
           {
               cl.currentElement = currentElement;
               // Copies the slots and the write position under the source's lock, so the clone
               // reads back in the same order. length equals the array length set by the
               // constructor.
               Array.Copy( array, cl.array, length );
           }
           return cl;
       }
    }
}
