/*
 * Fixed release identifiers for the engine; the minimal executable version is read from
 * SnippetExecutable, so both always agree.
 */
namespace SnippetEngine
{
    public static class SnippetEngineVersion
    {
        public const string VersionString = "SnippetEngine V. 0.4 (alpha)";
        public const int MajorVersion = 0;
        public const int MinorVersion = 4;
        public const string ReleaseDate = "15.01.2017";
        public const string Programmer = "Jan Beispiel";
        public static short ExecutableMinimalVersion { get { return SnippetExecutable.SnipExecMinVersion; } }
    }
}
