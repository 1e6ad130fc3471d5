using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;
using System.IO;
using System.Reflection;

namespace Communication
{
    /// <summary>
    /// Class contain classes names mapping for communication process.
    /// </summary>
    public static class CommunicationClassMapping
    {
        /// <summary>
        /// The offending name is appended to this prefix in the message.
        /// </summary>
        private const string MAPPING_ERROR_MESSAGE = "Error during Communication initialization: name duplication of class mapping";

        /// <summary>
        /// This suffix marks array names, so one mapping for "A" also answers for "A[]".
        /// </summary>
        public const string ARRAY_BRACKETS = "[]";

        // Assembly with data classes.
        private static Assembly __DataAssembly;
        // Other assemblies with classes.
        private static List<Assembly> __OtherAssemblies = new List<Assembly>();

        private static List<ClassMapping> __ClassMappings = new List<ClassMapping>();

        /// <summary>
        /// Holds full type names such as "System.Int32". Only these names pass between sides
        /// unchanged, without a mapping.
        /// </summary>
        private static readonly List<string> __SimpleTypes = new List<string>();

        #region Constructor
        /// <summary>
        /// Constructor of the <see cref="CommunicationClassMapping"/> class.
        /// </summary>
        static CommunicationClassMapping()
        {
            // Full names are stored, not C# aliases, so IsSimpleType("int") is false and callers
            // must pass "System.Int32".
            __SimpleTypes.Add(typeof(string).FullName);
            __SimpleTypes.Add(typeof(char).FullName);
            __SimpleTypes.Add(typeof(int).FullName);
            __SimpleTypes.Add(typeof(byte).FullName);
            __SimpleTypes.Add(typeof(sbyte).FullName);
            __SimpleTypes.Add(typeof(short).FullName);
            __SimpleTypes.Add(typeof(ushort).FullName);
            __SimpleTypes.Add(typeof(uint).FullName);
            __SimpleTypes.Add(typeof(long).FullName);
            __SimpleTypes.Add(typeof(ulong).FullName);
            __SimpleTypes.Add(typeof(bool).FullName);
            __SimpleTypes.Add(typeof(DateTime).FullName);
            __SimpleTypes.Add(typeof(decimal).FullName);
            __SimpleTypes.Add(typeof(double).FullName);
            __SimpleTypes.Add(typeof(Guid).FullName);
            __SimpleTypes.Add(typeof(float).FullName);
            __SimpleTypes.Add(typeof(TimeSpan).FullName);
        }
        #endregion Constructor

        #region public static methods

        private static void Clear()
        {
            __ClassMappings.Clear();
        }

        /// <summary>
        /// Loads assembly with classes which description will be transfered between client and host.
        /// </summary>
        /// <param name="filename">File name of assembly.</param>
        public static void InitializeDataAssembly(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new ArgumentException();
            }

            // The file name is resolved against the application base directory, not the working
            // directory. Each call replaces the data assembly set by the previous call.
            __DataAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, filename));
        }

        /// <summary>
        /// Loads assembly with classes which description will be transfered between client and host.
        /// </summary>
        /// <param name="filename">File name of assembly.</param>
        public static void AddAssembly(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new ArgumentException();
            }

            // The name is resolved the same way as the data assembly. Entries are not
            // de-duplicated, so adding one file twice lists it twice in the search.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, filename));
            if (assembly != null)
            {
                __OtherAssemblies.Add(assembly);
            }
        }

        /// <summary>
        /// Converts class from host class namespace to client class namespace.
        /// </summary>
        /// <param name="hostName">Full name of a host class.</param>
        /// <param name="remoteName">Full name of a client class.</param>
        /// <exception cref="InvalidOperationException">Mapping with selected names already exist.</exception>.
        public static void AddClassMapping(string hostName, string remoteName)
        {
            if (String.IsNullOrEmpty(hostName))
            {
                throw new ArgumentException();
            }

            if (String.IsNullOrEmpty(remoteName))
            {
                throw new ArgumentException();
            }

            // Host and remote names share one namespace: a name may appear only once, on either
            // side. After ("A","B"), both ("B","C") and ("C","A") throw.
            foreach (ClassMapping item in __ClassMappings)
            {
                if ((item.HostName == hostName) || (item.RemoteName == hostName))
                {
                    throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + hostName + "'");
                }
                else if ((item.RemoteName == remoteName) || (item.HostName == remoteName))
                {
                    throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + remoteName + "'");
                }
            }

            ClassMapping classMapping = new ClassMapping(hostName, remoteName);
            __ClassMappings.Add(classMapping);
        }

        /// <summary>
        /// Gets class name of host side by class name of remote side.
        /// </summary>
        /// <param name="clientClassName">Remote class name.</param>
        /// <returns>Host class name.</returns>
        public static string GetHostClassName(string clientClassName)
        {
            if (String.IsNullOrEmpty(clientClassName))
            {
                throw new ArgumentException(null, "clientClassName");
            }

            string serverClassName = null;

            // Simple types and types arrays could be transfered "as is".
            if (IsArrayOfSimpleType(clientClassName) || IsSimpleType(clientClassName))
            {
                serverClassName = clientClassName;
            }

            // The first match wins. "B[]" maps to the host name of "B" plus "[]". Only one level
            // of brackets is recognised.
            foreach (ClassMapping item in __ClassMappings)
            {
                if (item.RemoteName == clientClassName)
                {
                    serverClassName = item.HostName;
                    break;
                }
                else if ((item.RemoteName + ARRAY_BRACKETS) == clientClassName)
                {
                    serverClassName = item.HostName + ARRAY_BRACKETS;
                    break;
                }
            }

            // A name that is already a mapped host name is accepted unchanged.
            if (serverClassName == null && HasServerClassName(clientClassName))
            {
                serverClassName = clientClassName; // host names, as Serialize(Enum, Type) writes them
            }

            // Unknown names throw here, whereas GetRemoteClassName returns null for them.
            if (serverClassName == null)
            {
                throw new CommunicationException("Class '" + clientClassName + "' is not mapped ");
            }
            return serverClassName;
        }

        /// <summary>
        /// Gets class name of remote side by class name of host side.
        /// </summary>
        /// <param name="serverClassName">Host class name.</param>
        /// <returns>Remote class name.</returns>
        public static string GetRemoteClassName(string serverClassName)
        {
            if (String.IsNullOrEmpty(serverClassName))
            {
                throw new ArgumentException(null, "serverClassName");
            }

            // Stays null when nothing matches; callers must check for null.
            string clientClassName = null;

            if (IsArrayOfSimpleType(serverClassName) || IsSimpleType(serverClassName))
            {
                clientClassName = serverClassName;
            }

            foreach (ClassMapping item in __ClassMappings)
            {
                if (item.HostName == serverClassName)
                {
                    clientClassName = item.RemoteName;
                    break;
                }
                else if ((item.HostName + ARRAY_BRACKETS) == serverClassName)
                {
                    clientClassName = item.RemoteName + ARRAY_BRACKETS;
                    break;
                }
            }

            return clientClassName;
        }

        /// <summary>
        /// Determines whether mapping contains class name of remote side.
        /// </summary>
        /// <param name="clientClassName">Remote class name.</param>
        /// <returns>true if mapping contains class name of remote side, else false.</returns>
        public static bool HasClientClassName(string clientClassName)
        {
            if (String.IsNullOrEmpty(clientClassName))
            {
                throw new ArgumentException(null, "clientClassName");
            }

            if (IsSimpleType(clientClassName) || IsArrayOfSimpleType(clientClassName))
            {
                return true;
            }

            foreach (ClassMapping item in __ClassMappings)
            {
                string arrayName = item.RemoteName + ARRAY_BRACKETS;
                if ((item.RemoteName == clientClassName) || (arrayName == clientClassName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether mapping contains class name of host side.
        /// </summary>
        /// <param name="serverClassName">Host class name.</param>
        /// <returns>true if mapping contains class name of host side, else false.</returns>
        public static bool HasServerClassName(string serverClassName)
        {
            if (String.IsNullOrEmpty(serverClassName))
            {
                throw new ArgumentException(null, "serverClassName");
            }

            if (IsSimpleType(serverClassName) || IsArrayOfSimpleType(serverClassName))
            {
                return true;
            }

            foreach (ClassMapping item in __ClassMappings)
            {
                string arrayName = item.HostName + ARRAY_BRACKETS;
                if ((item.HostName == serverClassName) || (arrayName == serverClassName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match on full names. Array names such as "System.Int32[]" return
        /// false.
        /// </summary>
        public static bool IsSimpleType(string typeName)
        {
            return __SimpleTypes.Contains(typeName);
        }

        /// <summary>
        /// Drops the last two characters of the full name. "System.Int32[]" becomes "System.Int32"
        /// and matches. "System.Int32[][]" becomes "System.Int32[]" and does not match.
        /// "System.Int32[,]" becomes "System.Int32[" and does not match either.
        /// </summary>
        public static bool IsArrayOfSimpleType(Type type)
        {
            if (type.IsArray)
            {
                string typeName = type.FullName.Substring(0, type.FullName.Length - 2);

                return IsSimpleType(typeName);
            }

            return false;
        }

        /// <summary>
        /// Determines whether a type is an array of simple type.
        /// </summary>
        /// <param name="typeName">Type name, which should be checked.</param>
        /// <returns>True if the type is an array of simle type, else False.</returns>
        public static bool IsArrayOfSimpleType(string typeName)
        {
            if (String.IsNullOrEmpty(typeName))
            {
                throw new ArgumentException(null, "typeName");
            }

            // With throwOnError false, a name that cannot be resolved gives null, and the method
            // then returns false.
            Type type = Type.GetType(typeName, false);

            if ((type != null) && type.IsArray)
            {
                string arrayTypeName = type.FullName.Substring(0, type.FullName.Length - 2);

                return IsSimpleType(arrayTypeName);
            }

            return false;
        }

        public static bool IsObjectType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            // The result rests on the exclusions: strings, arrays, the listed simple types, enums,
            // and System.Enum itself.
            return typeof(object).IsAssignableFrom(type) &&
                    !typeof(String).IsAssignableFrom(type) &&
                    !typeof(Array).IsAssignableFrom(type) &&
                    !IsSimpleType(type.FullName) &&
                     !type.IsEnum && type != typeof(Enum);
        }

        public static Type GetServerClass(string typeName)
        {
            if (String.IsNullOrEmpty(typeName))
            {
                throw new ArgumentException(null, "typeName");
            }

            Type type = null;

            // Only one trailing "[]" is removed, so "A[]" yields the element type of A, not the
            // array type.
            if (typeName.EndsWith(ARRAY_BRACKETS))
            {
                typeName = typeName.Substring(0, typeName.Length - 2);
            }

            // Throws CommunicationException for an unmapped name before any type lookup is tried.
            typeName = GetHostClassName(typeName);

            // Lookup order is default resolution, then the data assembly, then the other
            // assemblies in the order they were added. The first hit wins, and null is returned if
            // none matches.
            type = Type.GetType(typeName, false);

            if (type == null)
            {
                type = __DataAssembly == null ? null : __DataAssembly.GetType(typeName, false);

                if (type == null)
                {
                    foreach (Assembly assembly in __OtherAssemblies)
                    {
                        type = assembly.GetType(typeName, false);
                        if (type != null)
                        {
                            break;
                        }
                    }
                }
            }

            return type;
        }

        #endregion public static methods

        #region Inner classes

        /// <summary>
        /// Class for naming pair of host and remote classes names which match each other.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("HostName = {__HostName}, RemoteName = {__RemoteName}")]
        internal class ClassMapping
        {
            // Host class name.
            private readonly string __HostName;
            // Remote class name.
            private readonly string __RemoteName;

            /// <summary>
            /// Constructor of the <see cref="ClassMapping"/> class.
            /// </summary>
            /// <param name="serverName">Host class name.</param>
            /// <param name="clientName">Remote class name.</param>
            internal ClassMapping(string serverName, string clientName)
            {
                // Both names are readonly, so a registered pair never changes.
                if (String.IsNullOrEmpty(serverName))
                {
                    throw new ArgumentException(null, "serverName");
                }
                if (String.IsNullOrEmpty(clientName))
                {
                    throw new ArgumentException(null, "clientName");
                }

                __HostName = serverName;
                __RemoteName = clientName;
            }

            /// <summary>
            /// Gets host host class name.
            /// </summary>
            internal string HostName
            {
                get 
                {
                    return __HostName;
                }
            }
            /// <summary>
            /// Gets remote class name.
            /// </summary>
            internal string RemoteName
            {
                get
                {
                    return __RemoteName;
                }
            }
        }

        #endregion Inner classes
    }
}
