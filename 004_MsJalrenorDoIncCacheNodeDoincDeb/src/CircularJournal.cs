namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;

    /// <summary>
    /// Journal of text lines, each stamped with Pacific time when added.
    /// </summary>
    [Serializable]
    public class CircularJournal : CircularBuffer<string>
    {
        /// <summary>
        /// Kept so CloneJournal can build a journal of the same size.
        /// </summary>
        private int length;

        public CircularJournal(int length)
            : base(length)
        {
            this.length = length;
        }

        /// <summary>
        /// Reads newest first; null slots are dropped, so an empty journal gives an empty array.
        /// In JSON it comes before the array, so that a journal read back takes the array as
        /// written rather than the entries this setter adds again.
        /// </summary>
        [JsonProperty(Order = -2)]
        public string[] Data
        {
            get
            {
                return this.ToArrayDecending();
            }
            // Setting appends to existing entries rather than replacing them, and blank entries
            // are skipped.
            set
            {
                if (value != null)
                {
                    // Need to insert oldest entries first so they are returned in the correct order
                    for (int i = value.Length - 1; i >= 0; i--)
                    {
                        if (!string.IsNullOrWhiteSpace(value[i]))
                        {
                            base.Add(value[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each entry added gets a timestamp; entries set through Data keep the stamps they have.
        /// </summary>
        public override void Add(string message)
        {
            base.Add($"{DoincDateTime.PstNow} : {message}");
        }

        public string[] ToArrayDecending()
        {
            return this.GetArray().Where(x => x != null).Reverse().ToArray();
        }

        public string[] ToArrayAscending()
        {
            return this.GetArray().Where(x => x != null).ToArray();
        }

        /// <summary>
        /// Unlike the base Clone, this returns a CircularJournal so Add keeps adding timestamps.
        /// </summary>
        public CircularJournal CloneJournal()
        {
            var clonedBuffer = new CircularJournal(this.length);

            lock (this)
            {
                clonedBuffer.currentElement = this.currentElement;
                Array.Copy(this.array, clonedBuffer.array, this.length);
            }

            return clonedBuffer;
        }
    }
}
