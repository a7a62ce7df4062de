/*
 * Loads an assembly from a given path for incident lookups. The position and name queries report
 * failure, returning Vector3.Zero and an empty name.
 */
using System.Reflection;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.Providers
{
    public sealed class ReflectionCalloutProvider
    {
        private readonly string _assemblyPath;
        private Assembly _assembly;

        public ReflectionCalloutProvider(string assemblyPath)
        {
            _assemblyPath = assemblyPath;
        }

        /// <summary>
        /// Loads at most once and retries on later calls after a failure, while an empty path
        /// returns false without trying.
        /// </summary>
        public bool Load()
        {
            try
            {
                if (_assembly == null && !string.IsNullOrEmpty(_assemblyPath))
                {
                    _assembly = Assembly.LoadFrom(_assemblyPath);
                }
                return _assembly != null;
            }
            catch
            {
                return false;
            }
        }

        public bool TryGetActiveIncidentPosition(out Vector3 position)
        {
            position = Vector3.Zero;
            return false;
        }

        public bool TryGetActiveIncidentName(out string name)
        {
            name = string.Empty;
            return false;
        }
    }
}
