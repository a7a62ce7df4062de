/*
 * Looks for an optional add-on assembly under the game directory. Check tries each relative path
 * in the order given and reports the first one that exists as a file, with its full combined path.
 */
using System.IO;

namespace PatrolSuite.Integrations
{
    public sealed class AssemblyProbe
    {
        private readonly string _gameDirectory;

        public AssemblyProbe(string gameDirectory)
        {
            _gameDirectory = gameDirectory;
        }

        public OptionalDependencyStatus Check(string publicName, params string[] relativePaths)
        {
            foreach (string relativePath in relativePaths)
            {
                string assemblyPath = Path.Combine(_gameDirectory, relativePath);
                if (File.Exists(assemblyPath))
                {
                    return new OptionalDependencyStatus
                    {
                        Name = publicName,
                        IsDetected = true,
                        AssemblyPath = assemblyPath
                    };
                }
            }

            // Reached when no paths are passed or none of them exists. AssemblyPath is set to an
            // empty string, not null.
            return new OptionalDependencyStatus
            {
                Name = publicName,
                IsDetected = false,
                AssemblyPath = string.Empty
            };
        }
    }

    public sealed class OptionalDependencyStatus
    {
        public string Name { get; set; }
        public bool IsDetected { get; set; }
        public string AssemblyPath { get; set; }
    }
}
