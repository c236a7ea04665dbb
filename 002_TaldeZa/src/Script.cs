using System;
using System.Collections.Generic;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
//A wrapper for the Javascript object

namespace TaldeZa
{
    public class Script
    {
        private readonly string _name;
        private readonly string _path;
        private dynamic _module;
        private readonly ScriptObject _invoker;

        /// <summary>
        /// Unified script group (Content/Alpha/...) from the manifest; an implicit
        /// chain member declares "". Empty for native shards.
        /// </summary>
        public string Group { get; }

        /// <summary>
        /// The ScriptLoader registry key (the toolchain shard name). Equal to the
        /// chain's version name for linked bundles, where Name is the cumulative
        /// "a+b" identity -- so fire routing and targeted loads can address the
        /// actual loaded shard independently of that identity.
        /// Defaults to Name for scripts constructed without a chain.
        /// </summary>
        public string SelfName { get; }

        /// <summary>
        /// An immutable "snapshot" of the script's classes, for atomic updates
        /// Only used to prevent read/write race conditions.
        /// Zero cost reads on path.
        /// </summary>
        internal sealed record JoinedClass(
            string ClassName,
            string HashHex,
            dynamic Module,
            ScriptObject Invoker);

        /// <summary>
        /// Never mutated in place; writers build a new list and swap the reference, so readers
        /// holding the old list see a stable copy.
        /// </summary>
        private List<JoinedClass> _joined = new();

        public Script(string name, string path, object module, ScriptObject invoker, string group = "", string selfName = null)
        {
            _name = name;
            _path = path;
            _module = module;
            _invoker = invoker;
            Group = group;
            SelfName = selfName ?? name;
        }

        /// <summary>
        /// List of classes that have been successfully added to this script
        /// </summary>
        public IReadOnlyList<string> JoinedClassNames
        {
            get
            {
                // Read once into a local so the count and the loop use the same list even if a
                // bind swaps it meanwhile.
                var joined = _joined; // single read, public path
                var result = new List<string>(joined.Count);
                foreach (var jc in joined)
                    result.Add(jc.ClassName);
                return result;
            }
        }

        /// <summary>
        /// An easy way to check if this script has announced a join for a given class?
        /// </summary>
        /// <param name="className"></param>
        public bool HasJoined(string className)
        {
            // Linear scan; class lists are expected to be short, and the first match wins.
            foreach (var jc in _joined)
                if (jc.ClassName == className) return true;
            return false;
        }

        /// <summary>
        /// Gets the exact script version for a joined class
        /// This way a script can select what version it wants a class to be on, in case no version is provided
        /// with the class in the database, but multiple versions exist/class is in multiple scripts
        /// </summary>
        /// <param name="className"></param>
        public string JoinedHash(string className)
        {
            foreach (var jc in _joined)
                if (jc.ClassName == className)
                    return jc.HashHex;
            // Null means the class is not joined, not that it lacks a hash.
            return null;
        }

        internal void BindClass(
            string className,
            string hashHex,
            object module,
            ScriptObject invoker)
        {
            // Copy first, then publish; editing _joined directly would break the snapshot rule
            // readers depend on.
            var snapshot = new List<JoinedClass>(_joined);
            var entry = new JoinedClass(className, hashHex, module, invoker);

            // Binding a class name that is already joined replaces its entry in place, keeping its
            // position in invocation order.
            int i = snapshot.FindIndex(jc => jc.ClassName == className);
            if (i >= 0)
                snapshot[i] = entry;   // re-bind existing
            else
                snapshot.Add(entry);

            _joined = snapshot; // atomic replace
        }

        /// <summary>
        /// Returns false without allocating when the class is not joined.
        /// </summary>
        internal bool UnbindClass(string className)
        {
            // Writers are not locked against each other, so two concurrent binds or unbinds can
            // lose one update.
            int i = _joined.FindIndex(jc => jc.ClassName == className);
            if (i < 0) return false;

            // The index from the live list is reused on the copy; this holds only while no other
            // writer swaps _joined in between.
            var snapshot = new List<JoinedClass>(_joined);
            snapshot.RemoveAt(i);
            _joined = snapshot;
            return true;
        }

        /// <summary>
        /// Calls a function in this script
        /// First tries the script, then for every joined class
        /// </summary>
        /// <param name="funcName"></param>
        /// <param name="args"></param>
        /// <exception cref="Exception"></exception>
        /// <exception cref="ScriptEngineException"></exception>
        public void TryInvoke(string funcName, params object[] args)
        {
            // The script's own module must be loaded even when only joined classes define the
            // function.
            if (_module == null)
                throw new Exception($"{_name} is not loaded!");

            // script-internal dispatch is script -> host -> single script facility,
            // this never crossed a boundary before there were joined scripts.
            object[] funcArgsObject = null;

            // One snapshot for the whole call -- any thread reading _joined during
            // this call gets a consistent version
            var joined = _joined;

            // Only a function-valued member counts; a missing or non-function member is silently
            // skipped rather than thrown.
            if (_module[funcName] is ScriptObject)
            {
                // The invoker takes the function name followed by its arguments, so one argument
                // array serves every target.
                funcArgsObject = BuildCall(funcName, args);
                _invoker.InvokeAsFunction(funcArgsObject);
            }

            // Joined classes run in bind order after the script itself; an exception from any call
            // stops the rest.
            foreach (var jc in joined)
            {
                if (jc.Module[funcName] is ScriptObject)
                {
                    // Built lazily and shared, so the array is allocated at most once per call,
                    // and not at all when nothing defines the function.
                    funcArgsObject ??= BuildCall(funcName, args);
                    jc.Invoker.InvokeAsFunction(funcArgsObject);
                }
            }

        }

        /// <summary>
        /// Calls a function on a specific joined class of this script
        /// </summary>
        /// <param name="className"></param>
        /// <param name="funcName"></param>
        /// <param name="args"></param>
        public bool TryInvokeClass(string className, string funcName, params object[] args)
        {
            foreach (var jc in _joined)
            {
                if (jc.ClassName != className) continue;
                // Returns false at the first class with that name, without checking further
                // entries.
                if (jc.Module[funcName] is not ScriptObject) return false;

                jc.Invoker.InvokeAsFunction(BuildCall(funcName, args));
                return true;
            }
            return false;
        }

        private static object[] BuildCall(string funcName, object[] args)
        {
            // For example, funcName "tick" with args (1, 2) gives ["tick", 1, 2].
            var call = new object[args.Length + 1];
            call[0] = funcName;
            args.CopyTo(call, 1);
            return call;
        }
    }
}
