/*
 * Wraps the command-line arguments for counting, listing and exact-match lookup; constructing it
 * also hands the array to Parameter's shared state.
 */
using System;
using System.Collections.Generic;

namespace Zentevo.Tools.Command
{
    public class ParameterList
    {
        String[] _args;
        public ParameterList(String[] args)
        {
            _args = args;
            Parameter.Init(_args);
        }

        public int Count { get { return _args.Length; } }

        public String[] List { get { return _args; } }

        public bool Has(String name)
        {
            // Exact, case-sensitive comparison.
            foreach(String a in _args) if (a == name) return true;
            return false;
        }
    }
}
