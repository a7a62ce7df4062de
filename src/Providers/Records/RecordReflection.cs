/*
 * Static reflection helpers that let record providers reach optional plugin assemblies without
 * compile-time references. They find or load an assembly, find a type by full name across the app
 * domain, call a static method by name and argument count, and read a property or field from any
 * object. Text, Bool and DateText then turn the loosely typed results into display strings and
 * flags. Failures end in null, false or a fallback string instead of an exception, and
 * InvokeStatic and LoadAssemblyIfPresent also log a warning.
 */
using System;
using System.Reflection;
using System.IO;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Providers.Records
{
    internal static class RecordReflection
    {
        internal static Assembly FindLoadedAssembly(params string[] names)
        {
            // Scans loaded assemblies in app-domain order and returns the first whose simple name
            // matches any requested name, ignoring case.
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                Assembly assembly = loaded[i];
                if (assembly == null)
                    continue;

                string assemblyName = string.Empty;
                // If GetName throws, the name stays empty and the assembly matches no non-empty
                // name.
                try
                {
                    assemblyName = assembly.GetName().Name;
                }
                catch
                {
                }

                for (int n = 0; n < names.Length; n++)
                {
                    if (string.Equals(assemblyName, names[n], StringComparison.OrdinalIgnoreCase))
                        return assembly;
                }
            }

            return null;
        }

        internal static Assembly LoadAssemblyIfPresent(string gameDirectory, params string[] relativePaths)
        {
            // Returned when no listed path exists or loads: an already loaded assembly with any of
            // these three names, or null.
            Assembly loaded = FindLoadedAssembly("PolicingRedefined", "StopThePed", "CommonDataFramework");
            for (int i = 0; i < relativePaths.Length; i++)
            {
                string path = Path.Combine(gameDirectory, relativePaths[i]);
                if (!File.Exists(path))
                    continue;

                try
                {
                    string assemblyName = Path.GetFileNameWithoutExtension(path);
                    // The file name is checked as an assembly name first, so a DLL that is already
                    // loaded is reused; for example "Stop The Ped.dll" is looked up as "Stop The
                    // Ped".
                    Assembly existing = FindLoadedAssembly(assemblyName);
                    if (existing != null)
                        return existing;

                    return Assembly.LoadFrom(path);
                }
                catch (Exception ex)
                {
                    // A failure on one path is logged, and the next path is then tried.
                    Logger.Warn("Records provider could not load optional assembly: " + path + " :: " + ex.Message);
                }
            }

            return loaded;
        }

        internal static Type FindType(string fullName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    // throwOnError is false and ignoreCase is true; assemblies that throw while
                    // being searched are skipped.
                    Type type = loaded[i].GetType(fullName, false, true);
                    if (type != null)
                        return type;
                }
                catch
                {
                }
            }

            return null;
        }

        internal static object InvokeStatic(Type type, string methodName, params object[] args)
        {
            if (type == null || string.IsNullOrWhiteSpace(methodName))
                return null;

            try
            {
                // Matching uses the method name (case-sensitive) and parameter count only. Among
                // overloads with the same count, the first one GetMethods returns is invoked, and
                // an argument type mismatch surfaces as an exception that is logged.
                MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (!string.Equals(method.Name, methodName, StringComparison.Ordinal))
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    // A null args array counts as zero arguments.
                    if (parameters.Length != (args == null ? 0 : args.Length))
                        continue;

                    return method.Invoke(null, args);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Records provider reflection call failed: " + type.FullName + "." + methodName + " :: " + ex.Message);
            }

            return null;
        }

        internal static object GetMemberValue(object instance, string name)
        {
            if (instance == null || string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                Type type = instance.GetType();
                // The lookup ignores case and includes non-public members; a property wins over a
                // field with the same name, and any reflection error yields null.
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null)
                    return property.GetValue(instance, null);

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field != null)
                    return field.GetValue(instance);
            }
            catch
            {
            }

            return null;
        }

        internal static string Text(object value, string fallback)
        {
            if (value == null)
                return fallback;

            string text;
            try
            {
                // Convert.ToString formats numbers and dates with the current culture.
                text = Convert.ToString(value);
            }
            catch
            {
                text = string.Empty;
            }

            // Whitespace-only or failed conversions give the fallback; other text is returned
            // trimmed.
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
        }

        internal static bool Bool(object value)
        {
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;

            try
            {
                // Accepts "true"/"false" strings and numbers (non-zero is true); text such as
                // "yes" throws and becomes false.
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        internal static string DateText(object value)
        {
            if (value == null)
                return "Unknown";
            if (value is DateTime)
            {
                DateTime parsed = (DateTime)value;
                // Years up to 1901 are treated as unset; DateTime.MinValue (year 1) becomes
                // "Unknown". The "/" in the format is replaced by the current culture's date
                // separator.
                if (parsed.Year <= 1901)
                    return "Unknown";
                return parsed.ToString("MM/dd/yyyy");
            }

            // Non-DateTime values pass through Text with "Unknown" as the fallback.
            return Text(value, "Unknown");
        }
    }
}
