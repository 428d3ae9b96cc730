/*
 * Declares two marker attributes, one for plugin classes and one for patcher classes. Because of
 * Conditional("CodeGeneration"), uses of them stay in the compiled metadata only where that symbol
 * is defined.
 */
using System;
using System.Diagnostics;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false), Conditional("CodeGeneration")]
    sealed class BepInAutoPluginAttribute : Attribute
    {
        /// <summary>
        /// The arguments are accepted but not stored in any field or property.
        /// </summary>
        public BepInAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}

namespace BepInEx.Preloader.Core
{
    namespace Patching
    {
        [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false), Conditional("CodeGeneration")]
        sealed class PatcherAutoPluginAttribute : Attribute
        {
            public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null)
            {
            }
        }
    }
}
