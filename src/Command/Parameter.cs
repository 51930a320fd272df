/*
 * Matches command-line arguments to expected switches and extracts their values. Init stores the
 * arguments in shared static state, which the splitting Is overload reads, so Init must run before
 * that overload.
 */
using System;

namespace Zentevo.Tools.Command
{
    public class Parameter
    {
        private static String[] s_args;

        internal static void Init(String[] args)
        {
            s_args = args;
        }

        public static bool Is(string param, string s) { return (param == s); }
        public static bool Is(string param, string s, ref bool isparam)
        {
            // isparam is only ever set to true here, never reset.
            if (param == s) isparam = true;
            return (param == s); 
        }

        public static bool StartsWith(String param, String s, ref String paramValue)
        {
            bool ret = param.StartsWith(s);
            // The value is what follows the prefix: "/n:5" with "/n:" gives "5".
            if (ret) paramValue = param.Substring(s.Length);
            return ret;
        }

        public static bool StartsWith(String param, String s, ref Int32 paramValue)
        {
            string val = "0";
            bool ret = StartsWith(param, s, ref val);
            if (ret) paramValue = System.Convert.ToInt32(val);
            return ret;
        }

        public static bool Is(string param, string s, int baseIndex, out string[] commandValues, out string[] commandParams)
        {
            if (param != s) 
            {
                commandValues = null;
                commandParams = null;
                return false;
            }
            bool isvalue = true;
            // Scanning starts just after the matched switch's own position.
            baseIndex++;
            System.Collections.ArrayList l = new System.Collections.ArrayList();
            System.Collections.ArrayList lp = new System.Collections.ArrayList();
            for (int i = baseIndex; i < s_args.Length; i++)
            {
                String str = s_args[i];
                // Once an argument starts with "/", isvalue stays false, so all later arguments go
                // to commandParams; "/c a /x y" at index 0 gives values [a] and params [/x, y].
                if (str.StartsWith("/")) isvalue = false;
                if (isvalue) l.Add(str);
                else lp.Add(str);
            }
            commandValues = Tools.Convert.ToStringArray(l);
            commandParams = Tools.Convert.ToStringArray(lp);
            return true;
        }
    }
}
