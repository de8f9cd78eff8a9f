// Stand-in for the accounting product's TelroNex.SearchFilter.Filter: a range of one field that an
// inquiry lists, from one value to another; a blank end leaves that side open.
using System.Collections.Generic;

namespace TelroNex.SearchFilter
{
    public class Filter
    {
        private readonly string from;
        private readonly string to;

        public Filter(string from, string to)
        {
            this.from = from;
            this.to = to;
        }

        public Filter Copy()
        {
            return new Filter(from, to);
        }

        /// <summary>
        /// Adds the range's conditions on the column to a WHERE list; both ends are inclusive and
        /// ignore case.
        /// </summary>
        internal void AddTo(List<string> where, List<object> args, string column)
        {
            if (!string.IsNullOrEmpty(from)) { where.Add(column + " >= ? COLLATE NOCASE"); args.Add(from); }
            if (!string.IsNullOrEmpty(to)) { where.Add(column + " <= ? COLLATE NOCASE"); args.Add(to); }
        }
    }
}
