// Stand-in for the game's attribute registry (HG.Reflection.SearchableAttribute), which can't be had here: at startup
// every opted-in assembly is scanned once and each SearchableAttribute found on a type or member is registered.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace HG.Reflection
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public partial class SearchableAttribute : Attribute
    {
        // Marks an assembly whose types and members are scanned.
        [AttributeUsage(AttributeTargets.Assembly)]
        public sealed partial class OptInAttribute : Attribute { }

        private static readonly BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, List<SearchableAttribute>> instancesListsByType = new Dictionary<Type, List<SearchableAttribute>>();
        // Assemblies already scanned (or not to be scanned), by full name.
        private static HashSet<string> assemblyBlacklist = new HashSet<string>();

        public object target { get; private set; }

        public static List<SearchableAttribute> GetInstances<T>() where T : SearchableAttribute
            => instancesListsByType.TryGetValue(typeof(T), out var list) ? list : new List<SearchableAttribute>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ScanAllAssemblies()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { ScanAssembly(assembly); }
                catch (Exception e) { Console.WriteLine(string.Format("{0} failed for '{1}':  {2}", "ScanAllAssemblies", assembly.FullName, e)); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ScanAssembly(Assembly assembly)
        {
            if (!assemblyBlacklist.Add(assembly.FullName)) return;
            if (assembly.GetCustomAttribute<OptInAttribute>() == null) return;
            foreach (Type type in assembly.GetTypes())
            {
                foreach (SearchableAttribute attribute in type.GetCustomAttributes<SearchableAttribute>(false)) RegisterAttribute(attribute, type);
                foreach (MemberInfo member in type.GetMembers(MemberFlags))
                {
                    if (member is Type) continue;   // nested types are scanned as types
                    foreach (SearchableAttribute attribute in member.GetCustomAttributes<SearchableAttribute>(false)) RegisterAttribute(attribute, member);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterAttribute(SearchableAttribute attribute, object target)
        {
            attribute.target = target;
            if (!instancesListsByType.TryGetValue(attribute.GetType(), out var list))
                instancesListsByType[attribute.GetType()] = list = new List<SearchableAttribute>();
            list.Add(attribute);
        }

        // Stand-in only: how many attributes are registered, for the game's startup log.
        internal static int registeredCount
        {
            get { int n = 0; foreach (var list in instancesListsByType.Values) n += list.Count; return n; }
        }
    }
}
