/*
 * Copies an ArrayList into a same-length string array, casting each element, so non-string
 * elements throw.
 */
using System;

namespace Zentevo.Tools
{
    public class Convert
    {
        public static String[] ToStringArray(System.Collections.ArrayList arrayList)
        {
            String[] res = new String[arrayList.Count];
            for (int i = 0; i < res.Length; i++)
                res[i] = (String)arrayList[i];
            return res;
        }
    }
}
