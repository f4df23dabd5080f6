/*
 * Joins the strings with "; " and puts " and " before the last one, so ["a", "b", "c"] gives "a; b
 * and c", one item gives that item and an empty list gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaLia.EmailManager.Extensions
{
    public static class StringExtensions
    {
        #region Public Methods

        public static string EmailAndSentence(this IList<string> list)
        {
            return list.Count <= 1 ? list.FirstOrDefault() : string.Join("; ", list.Take(list.Count - 1)) + " and " + list.Last();
        }

        #endregion
    }
}
