/*
 * Static helpers: MaxColumns holds a settable limit that defaults to 256, CollectionToString
 * renders nested collections as text, and AddCollection copies items from one collection into
 * another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;

namespace DDSUtil
{
    public class Util
    {
        static private int maxColumns = 256;

        static public int MaxColumns {
            get { return maxColumns; }
            set { maxColumns = value; }
        }

        /// <summary>
        /// Recurses into every ICollection element, so a list of 1 and 2 gives "[ 1, 2, ]" with a
        /// trailing separator, while any other value uses its ToString.
        /// </summary>
        static public string CollectionToString(object x)
        {
            if (x is ICollection) {
                ICollection c = (ICollection)x;

                StringBuilder sb = new StringBuilder("[ ");

                foreach (var y in c) {
                    sb.Append(CollectionToString(y));
                    sb.Append(", ");
                }

                sb.Append("]");

                return sb.ToString();
            }

            return x.ToString();
        }

        static public void AddCollection<T>(
            ICollection<T> dest,
            ICollection<T> src)
        {
            // Items are added to dest in src's enumeration order, and dest keeps whatever it
            // already held.
            foreach (T item in src) {
                dest.Add(item);
            }
        }
    }
}
