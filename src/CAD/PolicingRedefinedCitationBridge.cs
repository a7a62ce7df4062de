/*
 * Hands a citation record to another loaded plugin through reflection. It finds that plugin's API
 * type and citation type by name among the loaded assemblies, builds a citation object from the
 * record's offense and fine, and passes it with the ped to a static give method. A missing type,
 * constructor or method, or a thrown exception, yields false.
 */
using System;
using System.Reflection;
using Rage;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    public sealed class PolicingRedefinedCitationBridge
    {
        private Type _pedApiType;
        private Type _citationType;
        public bool TryStageCitation(Ped ped, CitationRecord citation)
        {
            if (!SafeEntity.Exists(ped) || citation == null)
            {
                return false;
            }

            // This runs on every call but returns early once both types are cached, so an assembly
            // loaded after an earlier failed lookup can still be found later.
            RefreshTypes();
            if (_pedApiType == null || _citationType == null)
            {
                return false;
            }

            try
            {
                // Only a public constructor taking exactly Ped, string, int and bool, in that
                // order, matches; any other signature makes the method return false.
                ConstructorInfo ctor = _citationType.GetConstructor(new Type[] { typeof(Ped), typeof(string), typeof(int), typeof(bool) });
                if (ctor == null)
                {
                    return false;
                }

                object citationObject = ctor.Invoke(new object[]
                {
                    ped,
                    Clean(citation.Offense, "Citation"),
                    citation.Fine,
                    false
                });

                MethodInfo give = _pedApiType.GetMethod("GiveCitationToPed", BindingFlags.Public | BindingFlags.Static);
                if (give == null)
                {
                    return false;
                }

                give.Invoke(null, new object[] { ped, citationObject });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("CompuPro PR citation staging failed: " + ex.Message);
                return false;
            }
        }

        private void RefreshTypes()
        {
            if (_pedApiType != null && _citationType != null)
            {
                return;
            }

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < loaded.Length; i++)
                {
                    Assembly assembly = loaded[i];
                    if (assembly == null)
                    {
                        continue;
                    }

                    // Each type is searched for only until it is found, so the two may come from
                    // different assemblies. The loop stops as soon as both are set.
                    if (_pedApiType == null)
                    {
                        _pedApiType = assembly.GetType("PolicingRedefined.API.PedAPI", false);
                    }

                    if (_citationType == null)
                    {
                        _citationType = assembly.GetType("PolicingRedefined.Interaction.Assets.PedAttributes.Citation", false);
                    }

                    if (_pedApiType != null && _citationType != null)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blank or whitespace-only input returns the fallback. Other input is trimmed and cut to
        /// 80 characters, so a 95-character offense keeps its first 80.
        /// </summary>
        private static string Clean(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            value = value.Trim();
            return value.Length > 80 ? value.Substring(0, 80) : value;
        }
    }
}
